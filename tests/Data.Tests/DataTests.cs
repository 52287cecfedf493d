/*
 * Runs the server and client database code against real files, starting from an empty application
 * folder. Each test creates its store through the singleton and then checks it, either with direct
 * file reads or through a connection it opens.
 */
using System.IO;
using System.Text;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using Database;
using Xunit;

namespace Data.Tests
{
    /// <summary>
    /// The server and client stores through DataObjects/DataControllers, in the fresh folder that App.config names
    /// as ApplicationDirName.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// A static constructor runs once, before the first test in the class, so the folder is
        /// wiped only at the start; later tests see whatever earlier ones left.
        /// </summary>
        static DataTests()
        {
            var home = SystemInfo.SystemInfo.Instance.ApplicationDirName;
            if (Directory.Exists(home))
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void ServerDatabaseCreateMakesAnEncryptedStoreAtTheCurrentVersion()
        {
            Assert.True(ServerDatabase.Instance.Create());

            Assert.True(File.Exists(SystemInfo.SystemInfo.Instance.ServerDatabasePath));
            // A plain SQLite file begins with the 15 ASCII characters "SQLite format 3", so
            // different bytes here show the store is not written as plain SQLite.
            var header = new byte[15];
            using (var file = File.OpenRead(SystemInfo.SystemInfo.Instance.ServerDatabasePath))
            {
                file.Read(header, 0, header.Length);
            }
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(header));
            Assert.Equal(1, ServerDatabase.Instance.GetDatabaseVersion());
            Assert.False(ServerDatabase.Instance.ShouldUpgradeDatabase());
        }

        [Fact]
        public void FavouriteToggleAddsThenRemoves()
        {
            Assert.True(ClientDatabase.Instance.Create());

            // The first toggle of id 42 adds one Favourite row and the second removes it; each
            // check opens its own connection and disposes it.
            Assert.Equal(RequestStatus.OK, FavouriteController.Toggle(42));
            using (var connection = ClientDatabase.Instance.Connection)
            {
                Assert.Single(connection.Table<Favourite>().Where(f => f.FileItem == 42));
            }

            Assert.Equal(RequestStatus.OK, FavouriteController.Toggle(42));
            using (var connection = ClientDatabase.Instance.Connection)
            {
                Assert.Empty(connection.Table<Favourite>().Where(f => f.FileItem == 42));
            }
        }
    }
}
