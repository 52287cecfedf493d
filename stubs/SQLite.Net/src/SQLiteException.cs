// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
using System;

namespace SQLite.Net
{
    /// <summary>
    /// An error reported by the SQLite engine.
    /// </summary>
    public class SQLiteException : Exception
    {
        public SQLiteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
