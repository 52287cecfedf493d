// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
// Tables are laid out from the attributes in SQLite.Net.Attributes (and SQLiteNetExtensions' ForeignKey):
// one column per public read/write property, named and typed after it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace SQLite.Net
{
    /// <summary>
    /// One open connection to a SQLite database file; dispose it to close the file.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection _connection;
        private TimeSpan _busyTimeout;
        private bool _inTransaction;

        /// <summary>
        /// Opens (and creates, if missing) the database at <paramref name="databasePath"/>.
        /// </summary>
        public SQLiteConnection(ISQLitePlatform platform, string databasePath)
        {
            Platform = platform;
            DatabasePath = databasePath;
            var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false };
            _connection = new SqliteConnection(builder.ToString());
            Wrap(() => _connection.Open());
        }

        public ISQLitePlatform Platform { get; }

        public string DatabasePath { get; }

        /// <summary>
        /// How long a statement waits for a lock held by another connection before it fails.
        /// </summary>
        public TimeSpan BusyTimeout
        {
            get { return _busyTimeout; }
            set
            {
                _busyTimeout = value;
                Execute($"pragma busy_timeout = {(long)value.TotalMilliseconds}");
            }
        }

        /// <summary>
        /// Creates the table for <typeparamref name="T"/>, or adds the columns an existing one lacks.
        /// ForeignKey columns get an index.
        /// </summary>
        public int CreateTable<T>() where T : class, new()
        {
            var table = typeof(T).Name;
            var columns = Columns(typeof(T));
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Read($"pragma table_info(\"{table}\")", null, reader => existing.Add(reader.GetString(1)));

            var result = 0;
            if (existing.Count == 0)
            {
                var definitions = string.Join(", ", columns.Select(c => Definition(c, new T())));
                result = Execute($"create table if not exists \"{table}\" ({definitions})");
            }
            else
            {
                foreach (var column in columns.Where(c => !existing.Contains(c.Name)))
                {
                    Execute($"alter table \"{table}\" add column {Definition(column, new T())}");
                }
            }

            foreach (var column in columns.Where(c => c.GetCustomAttribute<ForeignKeyAttribute>() != null))
            {
                Execute($"create index if not exists \"{table}_{column.Name}\" on \"{table}\" (\"{column.Name}\")");
            }

            return result;
        }

        public int DropTable<T>()
        {
            return Execute($"drop table if exists \"{typeof(T).Name}\"");
        }

        /// <summary>
        /// Inserts the row and fills an AutoIncrement key with the id the database gave it.
        /// </summary>
        public int Insert(object obj)
        {
            var type = obj.GetType();
            var columns = Columns(type).Where(c => !IsAutoIncrement(c)).ToList();
            var sql = columns.Count == 0
                ? $"insert into \"{type.Name}\" default values"
                : $"insert into \"{type.Name}\" ({string.Join(", ", columns.Select(c => $"\"{c.Name}\""))}) " +
                  $"values ({string.Join(", ", columns.Select(c => "?"))})";
            var count = Execute(sql, columns.Select(c => c.GetValue(obj)).ToArray());

            var key = Columns(type).FirstOrDefault(IsAutoIncrement);
            if (key != null)
            {
                key.SetValue(obj, FromStored(ExecuteScalar<long>("select last_insert_rowid()"), key.PropertyType));
            }

            return count;
        }

        /// <summary>
        /// Writes every column of the row whose primary key matches; returns the rows changed.
        /// </summary>
        public int Update(object obj)
        {
            var type = obj.GetType();
            var key = PrimaryKey(type);
            var columns = Columns(type).Where(c => c != key).ToList();
            var sql = $"update \"{type.Name}\" set {string.Join(", ", columns.Select(c => $"\"{c.Name}\" = ?"))} " +
                      $"where \"{key.Name}\" = ?";
            return Execute(sql, columns.Select(c => c.GetValue(obj)).Concat(new[] { key.GetValue(obj) }).ToArray());
        }

        /// <summary>
        /// Deletes the row whose primary key matches; returns the rows deleted.
        /// </summary>
        public int Delete(object obj)
        {
            var type = obj.GetType();
            var key = PrimaryKey(type);
            return Execute($"delete from \"{type.Name}\" where \"{key.Name}\" = ?", key.GetValue(obj));
        }

        public TableQuery<T> Table<T>() where T : class, new()
        {
            return new TableQuery<T>(this, null);
        }

        /// <summary>
        /// Runs <paramref name="query"/> (with its ? placeholders bound to <paramref name="args"/>)
        /// and fills one T per row, matching columns to properties by name.
        /// </summary>
        public List<T> Query<T>(string query, params object[] args) where T : class, new()
        {
            var result = new List<T>();
            var columns = Columns(typeof(T)).ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
            Read(query, args, reader =>
            {
                var row = new T();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (columns.TryGetValue(reader.GetName(i), out var column))
                    {
                        column.SetValue(row, FromStored(reader.GetValue(i), column.PropertyType));
                    }
                }
                result.Add(row);
            });
            return result;
        }

        /// <summary>
        /// Runs a statement and returns the number of rows it changed.
        /// </summary>
        public int Execute(string query, params object[] args)
        {
            return Wrap(() =>
            {
                using (var command = Command(query, args))
                {
                    return command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Runs a statement and returns the first column of its first row.
        /// </summary>
        public T ExecuteScalar<T>(string query, params object[] args)
        {
            return Wrap(() =>
            {
                using (var command = Command(query, args))
                {
                    return (T)FromStored(command.ExecuteScalar(), typeof(T));
                }
            });
        }

        public SQLiteCommand CreateCommand(string cmdText, params object[] args)
        {
            return new SQLiteCommand(this, cmdText, args);
        }

        /// <summary>
        /// Runs <paramref name="action"/> in a transaction: committed when it returns, rolled back
        /// (and the exception passed on) when it throws.
        /// </summary>
        public void RunInTransaction(Action action)
        {
            Execute("begin transaction");
            _inTransaction = true;
            try
            {
                action();
                Commit();
            }
            catch (Exception)
            {
                if (_inTransaction)
                {
                    _inTransaction = false;
                    Execute("rollback");
                }
                throw;
            }
        }

        /// <summary>
        /// Commits the open transaction; does nothing when none is open.
        /// </summary>
        public void Commit()
        {
            if (_inTransaction)
            {
                _inTransaction = false;
                Execute("commit");
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private void Read(string query, object[] args, Action<SqliteDataReader> onRow)
        {
            Wrap(() =>
            {
                using (var command = Command(query, args))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        onRow(reader);
                    }
                }
                return 0;
            });
        }

        /// <summary>
        /// Numbers each ? placeholder outside quotes (?1, ?2...) and binds the arguments in order.
        /// </summary>
        private SqliteCommand Command(string query, object[] args)
        {
            var sql = new StringBuilder();
            var number = 0;
            char quote = '\0';
            for (var i = 0; i < query.Length; i++)
            {
                var c = query[i];
                sql.Append(c);
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '?' && (i + 1 == query.Length || !char.IsDigit(query[i + 1])))
                {
                    sql.Append(++number);
                }
            }

            var command = _connection.CreateCommand();
            command.CommandText = sql.ToString();
            for (var i = 0; i < number && args != null && i < args.Length; i++)
            {
                command.Parameters.AddWithValue("?" + (i + 1), ToStored(args[i]));
            }
            return command;
        }

        private static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException ex)
            {
                throw new SQLiteException(ex.Message, ex);
            }
        }

        private static void Wrap(Action action)
        {
            Wrap(() =>
            {
                action();
                return 0;
            });
        }

        /// <summary>
        /// The stored columns of a table: public read/write instance properties without [Ignore].
        /// </summary>
        private static List<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                            && p.GetCustomAttribute<IgnoreAttribute>() == null)
                .ToList();
        }

        private static PropertyInfo PrimaryKey(Type type)
        {
            var key = Columns(type).FirstOrDefault(c => c.GetCustomAttribute<PrimaryKeyAttribute>() != null);
            if (key == null)
            {
                throw new NotSupportedException($"{type.Name} has no primary key");
            }
            return key;
        }

        private static bool IsAutoIncrement(PropertyInfo column)
        {
            return column.GetCustomAttribute<PrimaryKeyAttribute>() != null
                   && column.GetCustomAttribute<AutoIncrementAttribute>() != null;
        }

        private static string Definition(PropertyInfo column, object newRow)
        {
            var definition = $"\"{column.Name}\" {SqlType(column.PropertyType)}";
            if (column.GetCustomAttribute<PrimaryKeyAttribute>() != null)
            {
                definition += IsAutoIncrement(column) ? " primary key autoincrement" : " primary key";
            }
            if (column.GetCustomAttribute<NotNullAttribute>() != null)
            {
                definition += " not null";
            }
            var defaultValue = column.GetCustomAttribute<DefaultAttribute>();
            if (defaultValue != null)
            {
                var value = ToStored(defaultValue.Value ?? (defaultValue.UsePropertyValue ? column.GetValue(newRow) : null));
                definition += value is string text
                    ? $" default '{text.Replace("'", "''")}'"
                    : $" default {(value is DBNull ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture))}";
            }
            return definition;
        }

        private static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(byte[]))
            {
                return "blob";
            }
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                return "float";
            }
            if (type.IsEnum || type == typeof(bool) || type == typeof(DateTime) || type.IsPrimitive)
            {
                return "integer";
            }
            return "varchar";
        }

        /// <summary>
        /// The value as stored: bools as 0/1, enums as their number, DateTime as ticks, Guid as text.
        /// </summary>
        private static object ToStored(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case bool flag:
                    return flag ? 1L : 0L;
                case Enum member:
                    return Convert.ToInt64(member, CultureInfo.InvariantCulture);
                case DateTime time:
                    return time.Ticks;
                case Guid id:
                    return id.ToString();
                case decimal number:
                    return (double)number;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Reads a stored value back into <paramref name="type"/> (the reverse of ToStored).
        /// </summary>
        private static object FromStored(object value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null || value is DBNull)
            {
                return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            }

            type = underlying ?? type;
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool))
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (type == typeof(DateTime))
            {
                return new DateTime(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(byte[]) || type == typeof(object))
            {
                return value;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
