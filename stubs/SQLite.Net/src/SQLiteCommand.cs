// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
namespace SQLite.Net
{
    /// <summary>
    /// A statement prepared on a connection, run with <see cref="ExecuteNonQuery"/>.
    /// </summary>
    public class SQLiteCommand
    {
        private readonly SQLiteConnection _connection;
        private readonly string _commandText;
        private readonly object[] _args;

        internal SQLiteCommand(SQLiteConnection connection, string commandText, object[] args)
        {
            _connection = connection;
            _commandText = commandText;
            _args = args;
        }

        /// <summary>
        /// Runs the statement and returns the number of rows it changed.
        /// </summary>
        public int ExecuteNonQuery()
        {
            return _connection.Execute(_commandText, _args);
        }
    }
}
