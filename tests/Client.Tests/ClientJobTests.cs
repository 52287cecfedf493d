/*
 * Exercises client jobs against the shared server fixture: user logon and logout, the saved server
 * list, the file controller's record of an opened file, and the file monitor's clean-up of closed
 * files. The tests work through the process-wide singletons Context.Instance, SystemInfo.Instance
 * and SecurityContext.Instance, so state such as the logged-on user or the selected database
 * carries from one test to the next. Test files go into fresh GUID-named folders under the client
 * repository. Open-file records are written directly through OpenFileController, and any record
 * left at the end of a test is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Application;
using BusinessObjects;
using DataControllers;
using DataObjects.Model;
using GVSecurity;
using LorreVan;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// xUnit passes the collection's one fixture instance to the constructor and shares it with
    /// every class in the "Server" collection.
    /// </summary>
    [Collection("Server")]
    public class ClientJobTests
    {
        private readonly ServerFixture _server;

        public ClientJobTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void UserContextLogsOnAndOffAndRefusesAWrongPassword()
        {
            var users = Context.Instance.UserContext;
            // Logon reports a wrong password as the Fail status and does not throw.
            Assert.Equal(RequestStatus.Fail, users.Logon(ServerFixture.Manager, new Password("wrong-password")));

            Assert.Equal(RequestStatus.OK, users.Logon(ServerFixture.Manager, new Password(ServerFixture.ManagerPassword)));
            Assert.True(users.User.LoggedIn);

            users.Logout();
            // The user is read back after Logout to check that the stored record, and not only
            // UserContext.User, has LoggedIn cleared.
            users.GetUser(ServerFixture.Manager, new Password(ServerFixture.ManagerPassword), out User user);
            Assert.False(user.LoggedIn);

            // A password the manager expired sends LogonWindow to its password change.
            user.ShouldChangePassword = true;
            // The flag is saved through the server proxy, so the next Logon sees it and returns
            // PasswordRefresh even though the password is correct.
            ServerFixture.Proxy().UpdateUser(user, ServerFixture.Manager);
            Assert.Equal(RequestStatus.PasswordRefresh, users.Logon(ServerFixture.Manager, new Password(ServerFixture.ManagerPassword)));
        }

        [Fact]
        public void ServerListSavesReloadsAndSelectsTheChosenServer()
        {
            // ServerItemManager keeps its list between instances, so the second instance built
            // below reloads what this one adds.
            var servers = new ServerItemManager();
            string serverDatabase = SystemInfo.SystemInfo.Instance.ServerDatabasePath;
            // The first entry points at a database under the fixture folder and uses this
            // machine's host name. AddServerItem returns true for each entry it accepts.
            Assert.True(servers.AddServerItem(Path.Combine(_server.Folder, "Other", "DorriNorServer.db"), System.Net.Dns.GetHostName()));
            Assert.True(servers.AddServerItem(serverDatabase, "localhost"));
            // The default is chosen by server name; the reload below checks by database path that
            // this picked the second entry.
            servers.SetDefaultServer("localhost");

            var reloaded = new ServerItemManager();
            Assert.Equal(2, reloaded.Projects.Count);
            Assert.Equal(serverDatabase, reloaded.DefaultItem.DatabasePath);

            // Selecting the default's computer name and IP address updates SystemInfo, whose
            // database directory must then be the folder that holds the server database.
            Context.Instance.SetDatabaseAndServerDetails(reloaded.DefaultItem.ServerComputerName, reloaded.DefaultItem.IpAddress);
            Assert.Equal(Path.GetDirectoryName(serverDatabase), SystemInfo.SystemInfo.Instance.DatabaseDirName);
        }

        [Fact]
        public void FileControllerRecordsTheOpenFileAndItsClosing()
        {
            // The script is made executable, and the test waits for chmod to finish before Main
            // runs.
            string file = CopyInRepository("#!/bin/sh\nexit 0\n");
            Process.Start("chmod", $"+x \"{file}\"").WaitForExit();

            // The record is read straight after Main returns, so the checks need Main to have
            // stored the file id 71 and folder id 3 given here and the file's closing by then.
            DorriNorFileController.Program.Main(new[] { file, "71", "3", ServerFixture.Manager, "1", "ciphertext", "View", "localhost", SystemInfo.SystemInfo.Instance.ServerPort });

            var controller = new OpenFileController();
            OpenFile record = controller.GetOrNullFromFileId(71);
            Assert.Equal(file, record.Filepath);
            Assert.Equal(3, record.FolderId);
            // The stored hash must match one computed now, so the script must not change between
            // its opening and this check.
            Assert.Equal(SecurityContext.Instance.GetFileHash(file), record.FileHash);
            Assert.Equal((int)OpenFileStatus.Status.ViewingClosed, record.Status);
            Assert.True(record.ProcessId > 0);
            // The record is removed here because the monitor test requires exactly one record in
            // the table.
            controller.Delete(record);
        }

        [Fact]
        public void FileMonitorCleansUpClosedFilesAndKeepsChangedOnesForUpload()
        {
            var controller = new OpenFileController();
            // This hash can't match the file's content, so the file counts as changed. The next
            // file's hash matches, and the third record's path does not exist.
            OpenFile changed = Record(CopyInRepository("edited"), OpenFileStatus.Status.EditingClosed, "hash-when-opened");
            string unchangedFile = CopyInRepository("viewed");
            OpenFile unchanged = Record(unchangedFile, OpenFileStatus.Status.ViewingClosed, SecurityContext.Instance.GetFileHash(unchangedFile));
            OpenFile missing = Record(Path.Combine(_server.Folder, "gone", "missing.txt"), OpenFileStatus.Status.ViewingClosed, string.Empty);

            var monitor = new FileMonitor();
            monitor.WatchAndWait();
            // Gives the monitor up to 30 one-second waits to cut the table down to a single
            // record, and stops early once it has.
            for (int i = 0; i < 30 && controller.GetAll().Count > 1; i++)
            {
                Thread.Sleep(1000);
            }
            monitor.Stop();

            // Single throws unless exactly one record is left, so both other records must be gone.
            OpenFile left = controller.GetAll().Single();
            Assert.Equal(changed.Id, left.Id);
            Assert.Equal((int)OpenFileStatus.Status.EditingUploadToServer, left.Status);
            Assert.True(File.Exists(changed.Filepath));
            // For the unchanged file, its whole folder is removed and not only the file.
            Assert.False(Directory.Exists(Path.GetDirectoryName(unchangedFile)));
            controller.Delete(left);
        }

        /// <summary>
        /// Each call writes to plan.txt in its own new GUID-named folder, so paths never clash, and
        /// returns that path.
        /// </summary>
        private string CopyInRepository(string content)
        {
            string file = Path.Combine(SystemInfo.SystemInfo.Instance.ClientRepositoryLocation, Guid.NewGuid().ToString("N"), "plan.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// Adds a record without opening anything, so the test sets the status and hash that
        /// FileMonitor will judge.
        /// </summary>
        private static OpenFile Record(string file, OpenFileStatus.Status status, string hash)
        {
            var openFile = new OpenFile
            {
                Filepath = file,
                FileHash = hash,
                Status = (int)status,
                UserName = ServerFixture.Manager,
                ServerName = "localhost",
                ServerPort = SystemInfo.SystemInfo.Instance.ServerPort,
                Process = "viewer",
                ProcessId = -1
            };
            // Add takes the record by ref, so the returned object carries any values Add writes
            // back, such as the Id compared in the monitor test.
            new OpenFileController().Add(ref openFile);
            return openFile;
        }
    }
}
