// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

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
        /// A query that keeps only the rows that also meet <paramref name="predicate"/>. As in SQL,
        /// a string function of a NULL column gives NULL (so <c>v.Email.ToLower() == x</c> is false
        /// for a row without an Email) rather than throwing.
        /// </summary>
        public TableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            var test = ((Expression<Func<T, bool>>)new NullPropagation().Visit(predicate)).Compile();
            var current = _predicate;
            return new TableQuery<T>(_connection, current == null ? test : v => current(v) && test(v));
        }

        public int Count()
        {
            return Enumerable.Count(this);
        }

        public int Count(Func<T, bool> predicate)
        {
            return Enumerable.Count(this, predicate);
        }

        public T ElementAt(int index)
        {
            return Enumerable.ElementAt(this, index);
        }

        /// <summary>
        /// The first row; throws when there is none.
        /// </summary>
        public T First()
        {
            return Enumerable.First(this);
        }

        /// <summary>
        /// The first row, or null when there is none.
        /// </summary>
        public T FirstOrDefault()
        {
            return Enumerable.FirstOrDefault(this);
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

    /// <summary>
    /// Rewrites <c>s.ToLower()</c> (any string method giving a string) as <c>s == null ? null : s.ToLower()</c>.
    /// </summary>
    internal class NullPropagation : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var call = (MethodCallExpression)base.VisitMethodCall(node);
            if (call.Object == null || call.Object.Type != typeof(string) || call.Type != typeof(string))
            {
                return call;
            }
            var none = Expression.Constant(null, typeof(string));
            return Expression.Condition(Expression.Equal(call.Object, none), none, call);
        }
    }
}
