// Stand-in for SQLite.Net-PCL (not served by any registry here), handing on to Microsoft.Data.Sqlite.
// The platform object names the native engine a connection runs on.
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
    /// (libsqlite3mc beside the program), which applies a <c>PRAGMA key</c> statement.
    /// </summary>
    public class SQLitePlatformWin32 : ISQLitePlatform
    {
        static SQLitePlatformWin32()
        {
            SQLitePCL.Batteries_V2.Init();
        }
    }
}
