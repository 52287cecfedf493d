/*
 * Drives the shared EvviTia service object directly, asserting the RequestStatus each folder,
 * access, file, transfer, rotation, backup, history or repository call returns and the rows and
 * disk files it leaves. Each test runs on a fresh instance, so the constructor runs every time. It
 * re-seeds application info, two users and alice's folder rights, and points the working path back
 * at Repo. Because the "Server" collection shares one server and database, each test uses its own
 * folder names. NewFolder, NewFile and Download chain together: a folder's RelativeSource becomes
 * the root of a file's SecuredFileName, the on-disk path that uploads write and downloads read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using DalmeTro;
using DataControllers;
using DataObjects.Model;
using Dto;
using Xunit;
using static DataControllers.RequestStatus;
using static DataObjects.Model.FileItem;

namespace Server.Tests
{
    /// <summary>
    /// The folder, access, file, transfer, rotation, backup, history and repository jobs, called on
    /// the EvviTia service class as WCF dispatches to it.
    /// </summary>
    [Collection("Server")]
    public class FolderFileJobsTests
    {
        /// <summary>
        /// The event type passed to every download and check here, and the type the history
        /// assertions expect back.
        /// </summary>
        private const FileHistory.FileHistoryEventType Downloaded = FileHistory.FileHistoryEventType.Downloaded;
        private readonly EvviTia.EvviTia server;
        private readonly string folder;
        /// <summary>
        /// Repository root as the server reports it after SetWorkingDiskAndPath; NewFolder puts
        /// folders under it unless given another root.
        /// </summary>
        private readonly string repo;
        private readonly User alice;
        private readonly User bob;

        public FolderFileJobsTests(ServerFixture fixture)
        {
            server = fixture.Server;
            folder = fixture.Folder;
            // From the second constructor run on, this row already exists, so the returned status
            // is ignored; ServerTests shows a repeated add answers AssetAlreadyExists.
            server.AddApplicationInformation(new ApplicationInfo { Id = 1, DaysBeforeRotationRequest = 30, DaysBeforeUsersMustRefreshPassword = -1 });
            // alice is the Manager who creates and owns everything below; bob is a Reader whose
            // calls are expected to be refused.
            alice = AddUser("alice7", User.EUserRoles.Manager);
            bob = AddUser("bob7", User.EUserRoles.Reader);
            // Gives alice the folder rights the folder and report calls need; a repeat add on
            // later runs is likewise ignored.
            server.AddUserAccessRight(new AccessRight { UserId = alice.Id, CanAddProjectFolder = true, CanEditProjectFolder = true, CanRemoveProjectFolder = true, CanViewReports = true, CanViewDeletedFilesAndFolders = true }, "admin");
            // Asserted because every path below is built under the resulting root;
            // RepositoryIsSetDescribedAndValidated moves it to Repo17, and this line moves it back
            // for the next test.
            Assert.Equal(OK, server.SetWorkingDiskAndPath(folder, "Repo"));
            repo = server.GetRepoLocationRoot();
        }

        private User AddUser(string name, User.EUserRoles role)
        {
            // The password is stored as given, and tests pass alice.Password back unchanged
            // wherever a call needs credentials, so the two always match.
            var user = new User { Name = name, Password = name + "-hash", UserRole = (int)role };
            server.AddUser(ref user, "admin");
            // The status of AddUser is not checked; reading the user back by name yields the
            // stored Id whether this run added it or an earlier run already had.
            return server.GetUserWithUsernameOrNull(name);
        }

        private FolderItem NewFolder(string name, string root = null)
        {
            // RelativeSource is root/name, for example repo/J10, and is also the directory the
            // server is expected to create.
            var item = new FolderItem { Name = name, RelativeSource = Path.Combine(root ?? repo, name) };
            Assert.Equal(OK, server.CreateExplorerFolderAndProjectItem(ref item, root ?? repo, name, alice.Name));
            return item;
        }

        private FileItem NewFile(FolderItem parent, string name, byte[] data = null)
        {
            // For parent J10 and name "one", Filepath is "J10/one" and SecuredFileName is
            // repo/J10/one.dat; Filepath is what AddFiles reports back for rejected items.
            var file = new FileItem { Filename = name, Filepath = parent.Name + "/" + name, SecuredFileName = Path.Combine(parent.RelativeSource, name + ".dat"), ParentFolder = parent.ID, Status = (int)FileStatus.Ready };
            Assert.Equal(OK, server.AddFileToDatabase(ref file, alice.Name));
            // With no data only the database record exists and no file is written;
            // MissingAndLockedFilesAreRefused and the lost file in ValidateRepo depend on that.
            if (data != null)
            {
                server.AddFileToServer(new UploadFileRequest { Path = file.SecuredFileName, Stream = new MemoryStream(data) });
            }
            return file;
        }

        private byte[] Download(FileItem file)
        {
            var copy = new MemoryStream();
            // The stream is disposed right after copying, so the server's file is released before
            // the next call touches it.
            using (var stream = server.GetFileFromServer(file.Id, file.SecuredFileName, alice.Name, alice.Password, Downloaded, "pc", ""))
            {
                stream.CopyTo(copy);
            }
            return copy.ToArray();
        }

        [Fact]
        public void ProjectFoldersAreMadeLockedMovedRenamedRekeyedAndDeleted()
        {
            // Other tests add folders to the same database, so the count is compared against this
            // baseline rather than an absolute number.
            int count = server.GetProjectFolderCount(alice.Name);
            Assert.Equal(OK, server.CanAddProjectFolder(0, "J8a", alice.Name));
            var a = NewFolder("J8a");
            var b = NewFolder("J8b");
            var file = NewFile(b, "inside");
            // The same check that passed before J8a existed now finds the name taken.
            Assert.Equal(AssetAlreadyExists, server.CanAddProjectFolder(0, "J8a", alice.Name));
            Assert.Equal(count + 2, server.GetProjectFolderCount(alice.Name));
            Assert.Contains(server.GetAllProjectFolders(false), p => p.ID == b.ID);

            // LockProjectFolder reports the holder through this ref; the value is not checked
            // here.
            string owner = null;
            Assert.Equal(OK, server.LockProjectFolder(a, alice.Id, ref owner));
            // a is reloaded after locking, and MoveFolder then refuses to move b into the locked
            // a.
            server.RefreshFolderItem(ref a);
            Assert.Equal(AssetIsLocked, server.MoveFolder(alice.Name, b, a, new List<FolderItem>()));
            Assert.Equal(OK, server.UnlockProjectFolder(a, alice.Name));
            // After unlocking, the same move succeeds: b's Parent becomes a's ID.
            Assert.Equal(OK, server.MoveFolder(alice.Name, b, a, new List<FolderItem>()));
            server.RefreshFolderItem(ref b);
            Assert.Equal(a.ID, b.Parent);
            // Moving a folder rewrites the SecuredFileName of files beneath it, so the file now
            // lives under a/J8b.
            Assert.StartsWith(Path.Combine(a.RelativeSource, "J8b"), server.GetFileItemOrNull(file).SecuredFileName);

            // J8aZ shares the text prefix J8a with a. Renaming a to J8a2 must leave repo/J8aZ and
            // repo/J8aZ/beside.dat as they are, not turn them into J8a2Z.
            var sibling = NewFolder("J8aZ");
            var besideFile = NewFile(sibling, "beside");
            a.Name = "J8a2";
            Assert.Equal(OK, server.UpdateProjectFolder(ref a, alice.Name));
            // The rename moves the directory on disk, and b's stored RelativeSource follows it to
            // repo/J8a2/J8b.
            Assert.True(Directory.Exists(Path.Combine(repo, "J8a2", "J8b")));
            server.RefreshFolderItem(ref b);
            server.RefreshFolderItem(ref sibling);
            Assert.Equal(Path.Combine(repo, "J8a2", "J8b"), b.RelativeSource);
            Assert.Equal(Path.Combine(repo, "J8aZ"), sibling.RelativeSource);
            Assert.Equal(Path.Combine(repo, "J8aZ", "beside.dat"), server.GetFileItemOrNull(besideFile).SecuredFileName);
            // The folder key is encrypted under the fixture's master key before being stored;
            // GetAllFolderKeys then lists it under the new name J8a2.
            a.FolderKey = GVSecurity.SecurityContext.Instance.EncryptString("key", new GVSecurity.Password(ServerFixture.MasterKey));
            Assert.Equal(OK, server.UpdateProjectFoldersKey(new List<FolderItem> { a }, alice.Name));
            Assert.Contains(server.GetAllFolderKeys(alice.Name, alice.Password), k => k.Name == "J8a2");

            // With the false flag, b is still listed among deleted project folders.
            Assert.Equal(OK, server.DeleteProjectFolders(new List<FolderItem> { b }, alice.Name, false));
            Assert.Contains(server.GetAllDeletedProjectFolders(), d => d.ID == b.ID);
            // A Reader may not remove a directory tree; the manager can, and the directory is then
            // gone from disk.
            Assert.Equal(AccessDenied, server.DeleteDirectoryAndAllChildAssets(a.RelativeSource, bob.Name));
            Assert.Equal(OK, server.DeleteDirectoryAndAllChildAssets(a.RelativeSource, alice.Name));
            Assert.False(Directory.Exists(a.RelativeSource));
        }

        [Fact]
        public void FolderAccessIsDeniedAndGivenBackAndShareKeysAreKept()
        {
            var f = NewFolder("J9");
            var file = NewFile(f, "one", new byte[] { 1 });
            // A FolderItemAccess row denies access: once it is added, bob loses access and is
            // listed as denied.
            Assert.Equal(OK, server.AddProjectFoldersAccess(new List<FolderItemAccess> { new FolderItemAccess { Folder = f.ID, User = bob.Id } }, alice.Name));
            Assert.False(server.UserHasAccessToProjectFolder(bob.Id, f.ID));
            Assert.Equal(bob.Name, Assert.Single(server.GetUsersWithDeniedAccessToFolder(alice.Name, f.ID)).Name);
            // The denial reaches downloads even though the file's bytes exist.
            Assert.Equal(AccessDenied, server.CanDownloadFile(bob.Name, bob.Password, f.ID, file, Downloaded));

            // Removing all of the folder's access rows gives bob download access back.
            Assert.Equal(OK, server.DeleteProjectFoldersAcccess(server.GetFolderAccess(f.ID).ToList(), alice.Name));
            Assert.Equal(OK, server.CanDownloadFile(bob.Name, bob.Password, f.ID, file, Downloaded));

            Assert.Equal(OK, server.AddFolderShareKey(new FolderShareKey { FolderID = f.ID, User = bob.Id, Key = "b" }));
            Assert.Equal(OK, server.AddFolderShareKeys(new List<FolderShareKey> { new FolderShareKey { FolderID = f.ID, User = alice.Id, Key = "a" } }));
            // Both users hold share keys, yet with alice asking, only bob is listed.
            Assert.Equal(bob.Name, Assert.Single(server.GetUsersWhosHaveAcccessToProjectFolder(alice.Name, f.ID)).Name);
            Assert.Equal(2, server.GetFolderShareKeysForFolder(f.ID).Count);
            Assert.Equal("b", Assert.Single(server.GetAllFolderShareKeysForUser(bob.Id)).Key);
            Assert.Equal(OK, server.DeleteFolderShareKey(bob.Id, f.ID));
            // Deleting bob's key leaves alice's in place; only bob's lookup returns null.
            Assert.Null(server.GetFolderShareKeyOrNull(f.ID, bob.Id));
        }

        [Fact]
        public void FileRecordsAreAddedLockedUpdatedAndDeleted()
        {
            var f = NewFolder("J10");
            var one = NewFile(f, "one");
            var two = new FileItem { Filename = "two", Filepath = "J10/two", ParentFolder = f.ID, Status = (int)FileStatus.Ready };
            // one was already stored by NewFile, so it comes back in rejected and only two is
            // added; two is replaced by the stored copy to get its Id.
            Assert.Equal(OK, server.AddFiles(new List<FileItem> { two, one }, alice.Name, out var added, out var rejected));
            two = Assert.Single(added);
            Assert.Equal(one.Filepath, Assert.Single(rejected).Filepath);
            // The folder holds one and two; the filtered call matches only two.
            Assert.Equal(2, server.GetAllFilesForFolder(f.ID, alice.Name, false).Count);
            Assert.Equal(two.Id, Assert.Single(server.GetAllFilesForFolderWithFilter(f.ID, "two", alice.Name, false)).Id);
            Assert.Equal(one.Id, Assert.Single(server.GetRecentFiles(new List<RecentFile> { new RecentFile { FileItem = one.Id } })).Id);

            // A lock that another writer keeps from being stored is not reported as taken.
            using (var holder = DataObjects.ServerDatabase.Instance.Connection)
            {
                // The holder connection's transaction, with a write that changes nothing, keeps
                // the database busy, so both the service call and the controller call below answer
                // DatabaseBusy instead of claiming the lock.
                holder.RunInTransaction(() =>
                {
                    holder.Execute("update FileItem set Status = Status");
                    Assert.Equal(DatabaseBusy, server.LockFileToUser(one.Id, alice.Name));
                    Assert.Equal(DatabaseBusy, new FileItemController().UnlockFile(one.Filepath, alice.Name));
                });
            }
            // Once the transaction ends, the same lock succeeds and is visible through status and
            // the locked-file list.
            Assert.Equal(OK, server.LockFileToUser(one.Id, alice.Name));
            Assert.Equal(FileStatus.Locked, server.GetFileStatus(one));
            Assert.Equal(one.Id, Assert.Single(server.GetAllLockedFilesForFolder(f.ID, alice.Name)).Id);
            // A folder that holds a locked file is reported as not deletable.
            Assert.False(server.CanDeleteFilesFromFolders(new List<FolderItem> { f }));
            // bob cannot delete a file locked to alice.
            Assert.Equal(Fail, server.DeleteFile(server.GetFileItemOrNull(one), bob.Name, false, false));
            Assert.Equal(OK, server.RemoveFileLockFromFile(server.GetFileItemOrNull(one), alice.Name));
            Assert.Equal(FileStatus.Ready, server.GetFileStatus(one));

            two.Filename = "renamed2";
            // A rename through UpdateFiles is stored and read back.
            Assert.Equal(OK, server.UpdateFiles(new List<FileItem> { two }, alice.Name, false));
            Assert.Equal("renamed2", server.GetFileItemOrNull(two).Filename);

            // The caller's shouldLogEvent reaches the store: a quiet delete writes no history.
            Assert.Equal(OK, server.DeleteFile(two, alice.Name, true, false, false));
            // The record stays, marked Deleted, rather than being removed.
            Assert.Equal(FileStatus.Deleted, server.GetFileStatus(two));
            Assert.Empty(server.GetHistoryForFile(two.Id));
            // A deleted path can be added again in bulk, as one by one.
            Assert.Equal(OK, server.AddFiles(new List<FileItem> { new FileItem { Filename = "two", Filepath = "J10/two", ParentFolder = f.ID, Status = (int)FileStatus.Ready } }, alice.Name, out added, out _));
            Assert.Single(added);

            // Marks every file in f as deleted, so one, still Ready until now, changes status.
            Assert.Equal(OK, server.MarkFilesAsDeleteDFromFolders(new List<FolderItem> { f }, false, alice.Name, alice.Password, alice.Id));
            Assert.Equal(FileStatus.Deleted, server.GetFileStatus(one));
            // Deleting records needs rights; bob is refused, and after alice's call the record is
            // gone entirely.
            Assert.Equal(AccessDenied, server.DeleteFileRecords(new List<FileItem> { one }, bob.Name, bob.Password));
            Assert.Equal(OK, server.DeleteFileRecords(new List<FileItem> { one }, alice.Name, alice.Password));
            Assert.Null(server.GetFileItemOrNull(one));
        }

        [Fact]
        public void FilesAreUploadedAndDownloadedByteForByte()
        {
            var f = NewFolder("J11");
            // 200000 bytes of i*7 cut to a byte, so values wrap: i = 37 gives 259, stored as 3.
            var big = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
            var one = NewFile(f, "big", big);
            var two = NewFile(f, "small", new byte[] { 1, 2, 3 });
            // A record whose bytes are already on the server is refused a new upload.
            Assert.Equal(AssetAlreadyExists, server.CanUploadFileToServer(alice.Name, alice.Password, f.ID, one));

            Assert.Equal(OK, server.CanDownloadFile(alice.Name, alice.Password, f.ID, one, Downloaded));
            Assert.Equal(big, Download(one));
            Assert.Equal(new byte[] { 1, 2, 3 }, Download(two));
            // CanDownloadFile writes no history; only the single GetFileFromServer inside
            // Download(one) adds a Downloaded entry.
            Assert.Equal((int)Downloaded, Assert.Single(server.GetHistoryForFile(one.Id)).EventType);

            // Under Mono, WCF never closes a download's stream: it must not hold the file open.
            server.GetFileFromServer(two.Id, two.SecuredFileName, alice.Name, alice.Password, Downloaded, "pc", "").CopyTo(Stream.Null);
            // The update succeeds even though the previous download's stream was never disposed.
            server.UpdateFileToServer(new UploadFileRequest { Path = two.SecuredFileName, Stream = new MemoryStream(new byte[] { 4 }) });
            Assert.Equal(new byte[] { 4 }, Download(two));
            // Exactly one file matching small* remains, so the update leaves no extra copy beside
            // the file it replaced.
            Assert.Single(Directory.GetFiles(f.RelativeSource, "small*"));
            // An update that cannot replace a file held open elsewhere reports its failure.
            using (File.Open(two.SecuredFileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.None))
                Assert.ThrowsAny<IOException>(() => server.UpdateFileToServer(new UploadFileRequest { Path = two.SecuredFileName, Stream = new MemoryStream(new byte[] { 5 }) }));
            // The refused update left the earlier bytes untouched.
            Assert.Equal(new byte[] { 4 }, Download(two));
            // A full user record gets the database stream, disposed at once so the database file
            // is not held.
            server.GetDatabaseFromServer(SystemInfo.SystemInfo.Instance.ServerDatabasePath, alice).Dispose();
            // An administrator's id alone, or a name without its password, gets no file.
            Assert.Null(server.GetDatabaseFromServer(SystemInfo.SystemInfo.Instance.ServerDatabasePath, new User { Id = alice.Id }));
            // An empty password gets no stream; the refusal arrives as a fault exception.
            Assert.Throws<FaultException<EvviTiaFault>>(() => server.GetFileFromServer(two.Id, two.SecuredFileName, alice.Name, "", Downloaded, "pc", ""));

            // The true flag removes the file from disk as well as marking the record.
            Assert.Equal(OK, server.DeleteFile(two, alice.Name, true));
            Assert.False(server.DoesFileExist(two.SecuredFileName));
            Assert.Equal(OK, server.DeleteFileFromServer(one.SecuredFileName, alice.Name, alice.Password));
            Assert.False(server.DoesFileExist(one.SecuredFileName));
            // outside sits under the fixture folder but outside the repository root. Each delete
            // or upload aimed at it is refused, and the file and directory are left intact.
            string outside = Path.Combine(folder, "outside.dat");
            File.WriteAllBytes(outside, new byte[] { 1 });
            Assert.Equal(AccessDenied, server.DeleteFileFromServer(outside, alice.Name, alice.Password));
            Assert.Equal(AccessDenied, server.DeleteFile(new FileItem { SecuredFileName = outside }, alice.Name, true));
            Assert.Throws<FaultException<EvviTiaFault>>(() => server.AddFileToServer(new UploadFileRequest { Path = outside, Stream = new MemoryStream() }));
            Assert.Equal(AccessDenied, server.DeleteDirectoryAndAllChildAssets(Directory.CreateDirectory(outside + "-dir").FullName, alice.Name));
            Assert.True(Directory.Exists(outside + "-dir"));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(outside));
        }

        [Fact]
        public void FileCrossesNetTcpByteForByte()
        {
            var file = NewFile(NewFolder("J11w"), "wire");
            // 100000 bytes of i*3 cut to a byte, compared after an upload and a download over
            // net.tcp.
            var data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 3)).ToArray();
            // The host is built from the service configuration; closing it in finally runs even
            // when a call or assertion throws.
            var host = new ServiceHost(typeof(EvviTia.EvviTia));
            host.Open();
            try
            {
                // A fresh channel per call: under Mono a streamed net.tcp channel answers only its first.
                var factory = EvviTia.EvviTia.GetServerChannelFactory();
                factory.CreateChannel().AddFileToServer(new UploadFileRequest { Path = file.SecuredFileName, Stream = new MemoryStream(data) });
                var copy = new MemoryStream();
                factory.CreateChannel().GetFileFromServer(file.Id, file.SecuredFileName, alice.Name, alice.Password, Downloaded, "pc", "").CopyTo(copy);
                // The factory is aborted after both calls, before the byte comparison.
                factory.Abort();
                Assert.Equal(data, copy.ToArray());
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void MissingAndLockedFilesAreRefused()
        {
            var f = NewFolder("J11e");
            var file = NewFile(f, "gone");
            // A record without bytes on disk is reported as missing by the check, the download,
            // and both deletes.
            Assert.Equal(AssetDoesNotExist, server.CanDownloadFile(alice.Name, alice.Password, f.ID, file, Downloaded));
            Assert.Throws<FaultException<EvviTiaFault>>(() => Download(file));
            Assert.Equal(AssetDoesNotExist, server.DeleteFile(file, alice.Name, true));
            Assert.Equal(AssetDoesNotExist, server.DeleteFileFromServer(file.SecuredFileName, alice.Name, alice.Password));

            var locked = NewFile(f, "locked", new byte[] { 1 });
            // Locking to bob makes alice's checks answer AssetIsLocked for both download and edit.
            server.LockFileToUser(locked.Id, bob.Name);
            Assert.Equal(AssetIsLocked, server.CanDownloadFile(alice.Name, alice.Password, f.ID, locked, Downloaded));
            Assert.Equal(AssetIsLocked, server.CanDownloadFile(alice.Name, alice.Password, f.ID, locked, FileHistory.FileHistoryEventType.Edited));
            // After bob removes his lock, alice may check out the file for editing.
            Assert.Equal(OK, server.RemoveFileLockFromFile(server.GetFileItemOrNull(locked), bob.Name));
            Assert.Equal(OK, server.CanDownloadFile(alice.Name, alice.Password, f.ID, locked, FileHistory.FileHistoryEventType.Edited));
        }

        [Fact]
        public void RotatedFilesArePromotedOrDestroyedAndTheRotationDateKept()
        {
            var f = NewFolder("J12");
            var file = NewFile(f, "one", new byte[] { 1 });
            // The rotated copy sits beside the live file with the .gv_rotate suffix.
            string rotated = file.SecuredFileName + ".gv_rotate";
            // The first pass promotes and the second destroys. Both end with the live file holding
            // 2: promotion copies 2 in, and destroying only removes the rotated copy, leaving the
            // bytes promoted in the first pass.
            foreach (var promote in new[] { true, false })
            {
                server.UpdateFileToServer(new UploadFileRequest { Path = rotated, Stream = new MemoryStream(new byte[] { 2 }) });
                if (promote)
                {
                    server.PromoteRotatedFilesToLive(f.RelativeSource);
                }
                else
                {
                    server.DestroyRotatedFiles(f.RelativeSource);
                }
                // Polls up to 100 times at 50 ms, about five seconds, for the rotated copy to
                // disappear before asserting that it has.
                for (int i = 0; i < 100 && File.Exists(rotated); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.False(File.Exists(rotated));
                Assert.Equal(new byte[] { 2 }, Download(file));
            }

            server.SetlastRotationDate();
            // Dates are stored as UTC file times, so they are converted back and expected within
            // the last minute.
            Assert.InRange(DateTime.FromFileTimeUtc(server.GetLastRotationDate()), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(OK, server.SetDaysBeforeRotationRequest(10));
            Assert.Equal(10, server.GetDaysBeforeRotationRequest());
            // With the rotation date just set and 10 days allowed, no request is due; at 0 days
            // one is.
            Assert.False(server.ShouldAskUserToRotateKeys(out int days));
            server.SetDaysBeforeRotationRequest(0);
            Assert.True(server.ShouldAskUserToRotateKeys(out days));
            // Restores the constructor's value of 30 for the other tests sharing this database.
            server.SetDaysBeforeRotationRequest(30);
        }

        [Fact]
        public void BackupDatesAreKept()
        {
            server.SetlastEncryptionKeyBackupDate();
            server.SetlastServerBackupBackupDate();
            Assert.InRange(DateTime.FromFileTimeUtc(server.GetlastEncryptionKeyBackupDate()), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.InRange(DateTime.FromFileTimeUtc(server.GetlastServerBackupBackupDate()), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // Both backup dates were just set, so nothing is due and the days out-value is 0.
            Assert.False(server.ShouldAskUserToBackupKeys(out int days));
            Assert.Equal(0, days);
        }

        [Fact]
        public void AuditHistoryIsWrittenReadAndPaged()
        {
            var f = NewFolder("J14");
            var file = NewFile(f, "one");
            // A general event, apart from the file, folder and user histories checked below.
            server.AddEvent(alice.Name, "audit", EventType.AddFile);
            server.AddFileEvent(new FileHistory { FileID = file.Id, User = alice.Name, EventType = (int)Downloaded });
            server.AddFileEvent(new FileHistory { FileID = file.Id, User = alice.Name, EventType = (int)FileHistory.FileHistoryEventType.Moved });
            server.AddFolderEvent(new FolderHistory { FolderId = f.ID, User = bob.Name, EventType = FolderHistory.FolderHistoryEventType.Locked });
            server.AddUserHistoryEvent(new UserHistory { UserId = bob.Id, User = bob.Name, EventType = UserHistory.UserHistoryEventType.FileDeletedFromFolder });

            // One record per page over a window of a day either side of now, so each paged call
            // returns at most one row.
            var range = new PagingRange { NumberOfRecords = 1, FromDate = DateTime.UtcNow.AddDays(-1), ToDate = DateTime.UtcNow.AddDays(1) };
            var auth = new Authentication { Username = alice.Name, Password = alice.Password };
            // The lambdas capture auth by reference, so changing its fields below changes every
            // later request they build.
            Func<int, AuditEvents> page = id => new AuditEvents { Authentication = auth, AssetId = id, PagingRange = range };
            Func<int, AuditEventsCount> count = id => new AuditEventsCount { AssetId = id, PagingRange = range };
            Assert.Equal(2, server.GetHistoryForFile(file.Id).Count);
            Assert.Equal(OK, server.GetHistoryForFilePaged(page(file.Id), out var files));
            // The single paged row is Moved, the later of the two file events, while the count
            // call still reports both.
            Assert.Equal((int)FileHistory.FileHistoryEventType.Moved, Assert.Single(files).EventType);
            Assert.Equal(2, server.GetHistoryForFileCount(count(file.Id)));

            Assert.Equal(FolderHistory.FolderHistoryEventType.Locked, Assert.Single(server.GetHistoryForFolder(f.ID)).EventType);
            Assert.Single(server.GetFolderHistoryForUser(bob.Name));
            Assert.Equal(OK, server.GetHistoryForFolderPaged(page(f.ID), out var folders));
            Assert.Single(folders);
            // The count ignores the page size and reports all rows in the range.
            Assert.Equal(1, server.GetFolderHistoryCount(count(f.ID)));

            Assert.Single(server.GetUSerHistoryEvents(bob.Id));
            Assert.Equal(OK, server.GetUserHistoryEventsPaged(page(bob.Id), out var users));
            Assert.Single(users);
            Assert.Equal(1, server.GetUserHistoryCount(count(bob.Id)));
            auth.Username = bob.Name;
            auth.Password = bob.Password;
            // As the Reader bob, the same paged file request is refused.
            Assert.Equal(AccessDenied, server.GetHistoryForFilePaged(page(file.Id), out _));
        }

        [Fact]
        public void RepositoryIsSetDescribedAndValidated()
        {
            string root = Path.Combine(folder, "Repo17");
            Assert.Equal(OK, server.SetWorkingDiskAndPath(folder, "Repo17"));
            // The root becomes folder/Repo17; the next test's constructor moves it back to Repo.
            Assert.Equal(root, server.GetRepoLocationRoot());
            Assert.Equal(OK, server.RepositoryExists());
            List<ServerDriveInfo> drives = null;
            // The list is filled through the ref parameter.
            server.GetAvailableDiskDrives(ref drives);
            Assert.NotEmpty(drives);

            var f = NewFolder("J17", root);
            var kept = NewFile(f, "kept", new byte[] { 1, 2 });
            var lost = NewFile(f, "lost");
            var info = server.GetRepoInformation(root);
            // Only kept has bytes on disk, so the root holds 1 folder and 1 file of 2 bytes;
            // lost's record adds neither a file nor size.
            Assert.Equal(new object[] { root, 1, 1, 2L }, new object[] { info.Path, info.Folders, info.Files, info.Size });

            var errors = new List<FileItem>();
            // With the true flag, validation marks files without bytes as Missing and returns them
            // in errors, while kept stays Ready.
            Assert.Equal(OK, server.ValidateRepo(true, alice.Name, alice.Password, ref errors));
            Assert.Contains(errors, e => e.Id == lost.Id);
            Assert.Equal(FileStatus.Missing, server.GetFileStatus(lost));
            Assert.Equal(FileStatus.Ready, server.GetFileStatus(kept));

            Directory.Delete(root, true);
            // Once the root directory is removed, the repository check reports it missing.
            Assert.Equal(RepositoryFolderDoesNotExist, server.RepositoryExists());
        }
    }
}
