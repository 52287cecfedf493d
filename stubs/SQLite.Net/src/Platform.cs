// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
// The platform object names the native engine a connection runs on.
using System;
using System.IO;

namespace SQLite.Net
{
    /// <summary>
    /// The native engine a <see cref="SQLiteConnection"/> runs on.
    /// </summary>
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Platform.Win32
{
    /// <summary>
    /// The engine bundled with the program: SQLite3 Multiple Ciphers, loaded through SQLitePCLRaw
    /// (libsqlite3mc.so beside the program under Mono), which applies a <c>PRAGMA key</c> statement.
    /// </summary>
    public class SQLitePlatformWin32 : ISQLitePlatform
    {
        private const string NativeLibrary = "libsqlite3mc.so";

        static SQLitePlatformWin32()
        {
            // A shadow-copying host (such as a test runner) loads the provider from a copy made
            // elsewhere, where the native library is looked for: put it beside that copy too.
            var provider = typeof(SQLitePCL.SQLite3Provider_sqlite3mc).Assembly;
            var loadedFrom = Path.GetDirectoryName(provider.Location);
            var builtTo = Path.GetDirectoryName(new Uri(provider.CodeBase).LocalPath);
            var source = Path.Combine(builtTo, NativeLibrary);
            var target = Path.Combine(loadedFrom, NativeLibrary);
            if (File.Exists(source) && !File.Exists(target))
            {
                File.Copy(source, target);
            }

            SQLitePCL.Batteries_V2.Init();
        }
    }
}
