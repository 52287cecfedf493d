using System;
using System.IO;
using System.Linq;
using System.Text;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using Database;
using Xunit;

namespace Data.Tests
{
    /// <summary>
    /// The server and client stores through 004/005, in the fresh folder that App.config names
    /// as ApplicationDirName.
    /// </summary>
    public class DataTests
    {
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
        public void UserAddedIsReadBackByNameAndNotAddedTwice()
        {
            Assert.True(ServerDatabase.Instance.Create());
            var controller = new UserController();

            Assert.Equal(RequestStatus.OK, controller.AddUser(new User { Name = "Ada", Email = "ada@example.com", UserRole = 3 }, "admin"));
            Assert.Equal(RequestStatus.OK, controller.AddUser(new User { Name = "NoMail" }, "admin"));
            Assert.Equal(RequestStatus.AssetAlreadyExists, controller.AddUser(new User { Name = "Ada" }, "admin"));

            var user = controller.GetUserWithUsernameOrNull("ADA");
            Assert.Equal("ada@example.com", user.Email);
            Assert.True(user.IsAdministrator());
            Assert.Equal(user.Id, controller.GetUserWithEmailOrNull("Ada@Example.com")?.Id);
        }

        [Fact]
        public void UsersSilentForMoreThanThreeMinutesAreLoggedOff()
        {
            Assert.True(ServerDatabase.Instance.Create());
            var controller = new UserController();
            var pingedNow = DateTime.UtcNow.AddMinutes(-1).ToFileTimeUtc();
            var silentAnHour = DateTime.UtcNow.AddMinutes(-61).ToFileTimeUtc();
            controller.AddUser(new User { Name = "Live", LoggedIn = true, LoggedInPingTimeStamp = pingedNow }, "admin");
            controller.AddUser(new User { Name = "Gone", LoggedIn = true, LoggedInPingTimeStamp = silentAnHour }, "admin");

            var loggedIn = controller.RemoveStaleLogonStatusFromUsers("admin").Select(u => u.Name).ToList();

            Assert.Contains("Live", loggedIn);
            Assert.DoesNotContain("Gone", loggedIn);
            Assert.False(controller.GetUserWithUsernameOrNull("Gone").LoggedIn);
        }

        [Fact]
        public void OpenFileRecordsRoundTrip()
        {
            Assert.True(ClientDatabase.Instance.Create());
            var controller = new OpenFileController();
            var openFile = new OpenFile { FileId = 7, Filepath = "/nowhere/a.txt", Status = (int)OpenFileStatus.Status.OpenForEditing, ProcessId = -1 };

            Assert.Equal(RequestStatus.OK, controller.Add(ref openFile));
            Assert.NotEqual(0, openFile.Id);
            Assert.Equal("/nowhere/a.txt", controller.GetAll().Single(f => f.Id == openFile.Id).Filepath);

            openFile.Status = (int)OpenFileStatus.Status.EditingUploadToServer;
            Assert.Equal(RequestStatus.OK, controller.Update(openFile));
            Assert.True(controller.GetOrNullFromFileId(7).IsOpenForEdit());

            Assert.Equal(RequestStatus.OK, controller.Delete(openFile));
            Assert.DoesNotContain(controller.GetAll(), f => f.Id == openFile.Id);
        }

        [Fact]
        public void FavouriteToggleAddsThenRemoves()
        {
            Assert.True(ClientDatabase.Instance.Create());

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
