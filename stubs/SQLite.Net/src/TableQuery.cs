// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SQLite.Net
{
    /// <summary>
    /// The rows of one table, filtered by the conditions given to <see cref="Where"/>. The table is
    /// read again each time the query is enumerated (Count, ElementAt, First, foreach...).
    /// </summary>
    public class TableQuery<T> : IEnumerable<T> where T : class, new()
    {
        private readonly SQLiteConnection _connection;
        private readonly Func<T, bool> _predicate;

        internal TableQuery(SQLiteConnection connection, Func<T, bool> predicate)
        {
            _connection = connection;
            _predicate = predicate;
        }

        /// <summary>
        /// A query that keeps only the rows that also meet <paramref name="predicate"/>.
        /// </summary>
        public TableQuery<T> Where(Func<T, bool> predicate)
        {
            var current = _predicate;
            return new TableQuery<T>(_connection, current == null ? predicate : v => current(v) && predicate(v));
        }

        public IEnumerator<T> GetEnumerator()
        {
            IEnumerable<T> rows = _connection.Query<T>($"select * from \"{typeof(T).Name}\"");
            return (_predicate == null ? rows : rows.Where(_predicate)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
