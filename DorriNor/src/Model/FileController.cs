/*
 * Runs client-side file operations against the remote service: database backup, moving and
 * re-keying stored files, opening them for view or edit, and bulk download to a local folder.
 * Uploads in this code send only locally encrypted copies; plaintext lives in temporary local
 * files between a decrypt and a re-encrypt, and those files are shredded or destroyed on the paths
 * shown. Folder keys reach the code in two forms: as share keys wrapped with the user's RSA key,
 * unwrapped through the password-protected private key, or as plaintext keys the caller already
 * holds. Each outcome is reported as a RequestStatus, and most user-facing failures are also shown
 * in a MessageBox.
 */
using DataControllers;
using DataObjects.Model;
using DalmeTro;
using GVSecurity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static DataObjects.Model.FileHistory;
using static DataObjects.Model.UserHistory;

namespace DorriNor.Model
{
    /// <summary>
    /// Methods that take a ref proxy leave channel creation and closing to the caller; the others
    /// build their own channel from GetServerChannelFactory for the call's duration.
    /// </summary>
    public class FileController
    {
        /// <summary>
        /// One FileManager is created per controller and shared by every download path below, so
        /// all downloads go through the same instance.
        /// </summary>
        private FileManager FileManager { get; set; }

        public FileController()
        {
            this.FileManager = new FileManager();
        }

        public RequestStatus BackupServerDatabaseToLocal(User user, string backupLocation, out string destinationFileName)
        {
            // The out parameter must be assigned before the early return for access denied, so it
            // starts empty and stays empty on that path.
            destinationFileName = string.Empty;
            // The administrator check comes before any channel is opened, so a non-administrator
            // never contacts the server.
            if (!user.IsAdministrator())
            {
                return RequestStatus.AccessDenied;
            }

            try
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxyServer = channelFactory.CreateChannel();

                    // The channel is closed only when DownloadServerDatabase returns, whatever
                    // status it gives; a thrown exception skips the Close call and lands in the
                    // catch below.
                    RequestStatus status = FileManager.DownloadServerDatabase(ref proxyServer, backupLocation, out destinationFileName);
                    ((IClientChannel)proxyServer).Close();
                    if (status != RequestStatus.OK)
                    {
                        return status;
                    }
                }
            }
            catch
            {
                // Any exception, including a failure to reach the server, is reported as
                // AccessDenied rather than a connection error.
                return RequestStatus.AccessDenied;
            }
            return RequestStatus.OK;
        }

        /// <summary>
        /// Moves a file by downloading it, decrypting it with the source folder key, encrypting it
        /// with the destination key, uploading it, then removing the old server copy. Both keys are
        /// expected in plaintext. Each failed stage maps to its own status: CouldNotDownloadFile,
        /// CouldNotDecryptFile, CouldNotUploadFile, or EndpointNotFoundException on an exception.
        /// </summary>
        public RequestStatus MoveFile(ref IEvviTia proxyServer, FolderItem sourceFolder, FolderItem destinationFolder, FileItem file, string sourceFolderKey, string destinationFolderKey)
        {
            RequestStatus result = RequestStatus.Fail;
            // The note is built before the download so the Moved history event records both folder
            // names.
            string downloadNotes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("MovedFromTo"), sourceFolder.Name, destinationFolder.Name);
            if (FileManager.DownloadFile(ref proxyServer, sourceFolder, file, FileHistoryEventType.Moved, downloadNotes, false, out string downloadLocation) == RequestStatus.OK)
            {
                // The downloaded ciphertext is decrypted with the plaintext source key;
                // decryptedFilename is the local plaintext copy and must be destroyed on every
                // later path.
                if (DecryptFileWithFolderKey(sourceFolderKey, downloadLocation, file.Filename, out string decryptedFilename) == SecurityResponse.Type.Success)
                {
                    if (EncryptFileWithFolderKey(destinationFolderKey, decryptedFilename, out string encryptedFilename) == SecurityResponse.Type.Success)
                    {
                        try
                        {
                            // The old path is captured before SecuredFileName is reassigned below,
                            // because the delete of the old server copy needs it after the record
                            // already points at the destination.
                            string oldPath = file.SecuredFileName;
                            // Only the folder part of the path changes; the stored file name is
                            // reused, so a file "src/abc.dat" moving to folder "dst" lands at
                            // "dst/abc.dat".
                            string filename = Path.GetFileName(file.SecuredFileName);
                            string destinationPath = Path.Combine(destinationFolder.RelativeSource, filename);

                            bool shouldUpload = true;
                            // If the target path already exists, the user is asked. Answering No
                            // skips the upload, and result stays Fail. Answering Yes
                            // overwrites the existing file.
                            if (proxyServer.DoesFileExist(destinationPath))
                            {
                                if (MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DestinationFileAlreadyExists"), file.Filename), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                                    shouldUpload = false;
                            }

                            if (shouldUpload)
                            {
                                using (FileStream fileStream = new FileStream(encryptedFilename, FileMode.Open))
                                {
                                    // These fields are written to the caller's FileItem here;
                                    // UpdateFile below then sends the destination folder, the
                                    // Ready status and the empty current user to the server.
                                    file.SecuredFileName = destinationPath;
                                    file.ParentFolder = destinationFolder.ID;
                                    file.CurrentUser = string.Empty;
                                    file.Status = (int)FileItem.FileStatus.Ready;

                                    UploadFileRequest request = new UploadFileRequest()
                                    {
                                        Stream = fileStream,
                                        Path = destinationPath,
                                    };

                                    proxyServer.AddFileToServer(request);
                                    // Existence is checked again after the upload, and the server
                                    // record is updated only when the new copy is actually
                                    // present.
                                    if (proxyServer.DoesFileExist(destinationPath))
                                    {
                                        // The old server copy is deleted only after UpdateFile
                                        // succeeds, so if the record update fails the original
                                        // file is not removed by this method.
                                        if (proxyServer.UpdateFile(file, Application.Context.Instance.UserContext.CurrentUserName()) == RequestStatus.OK)
                                        {
                                            result = RequestStatus.OK;

                                            // Delete the old file and write events
                                            proxyServer.DeleteFileFromServer(oldPath, Application.Context.Instance.UserContext.User.Name, Application.Context.Instance.UserContext.Password.ToPBKDF2_String());
                                            // Two folder events are written, one on the source
                                            // folder and one on the destination folder, each
                                            // naming the other folder in its notes.
                                            proxyServer.AddFolderEvent(new FolderHistory()
                                            {
                                                FolderId = sourceFolder.ID,
                                                User = Application.Context.Instance.UserContext.CurrentUserName(),
                                                EventType = FolderHistory.FolderHistoryEventType.FileMoved,
                                                FolderName = sourceFolder.Name,
                                                ClientComputer = Environment.MachineName,
                                                Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("MovedToFolder"), file.Filename, destinationFolder.Name)
                                            });
                                            proxyServer.AddFolderEvent(new FolderHistory()
                                            {
                                                FolderId = destinationFolder.ID,
                                                User = Application.Context.Instance.UserContext.CurrentUserName(),
                                                EventType = FolderHistory.FolderHistoryEventType.FileMoved,
                                                FolderName = string.Empty,
                                                ClientComputer = Environment.MachineName,
                                                Notes = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("MovedFromFolder"), file.Filename, sourceFolder.Name)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Any exception in the upload, update, delete or event calls is
                            // reported as EndpointNotFoundException, even after some of those
                            // calls have already taken effect.
                            result = RequestStatus.EndpointNotFoundException;
                        }
                        finally
                        {
                            // Runs on success, on a declined overwrite and on exceptions, so
                            // neither the re-encrypted temporary file nor the plaintext copy
                            // outlives this block.
                            GVSecurity.FileShredder.DeleteFile(encryptedFilename);
                            FileItem.DestoryFile(decryptedFilename);
                        }
                    }
                    else
                    {
                        // Encryption failed, so only the plaintext copy exists to clean up before
                        // reporting the failure.
                        FileItem.DestoryFile(decryptedFilename);
                        result = RequestStatus.CouldNotUploadFile;
                    }
                }
                else
                {
                    // Decryption failed, so the downloaded ciphertext is the only temporary file
                    // to remove.
                    FileItem.DestoryFile(downloadLocation);
                    result = RequestStatus.CouldNotDecryptFile;
                }
            }
            else
            {
                result = RequestStatus.CouldNotDownloadFile;
            }

            return result;
        }

        public RequestStatus ChangeFilePassword(ref IEvviTia proxyServer, FolderItem folder, FileItem file, string currentFolderKey, string newFolderKey, Password newMasterPassword)
        {
            // The result starts as OK, unlike MoveFile, so a successful upload needs no explicit
            // assignment.
            RequestStatus result = RequestStatus.OK;
            // The empty note means the ChangedPassword history event is recorded with no extra
            // text.
            if (FileManager.DownloadFile(ref proxyServer, folder, file, FileHistoryEventType.ChangedPassword, "", false, out string downloadLocation) == RequestStatus.OK)
            {
                if (DecryptFileWithFolderKey(currentFolderKey, downloadLocation, file.Filename, out string decryptedFilename) == SecurityResponse.Type.Success)
                {
                    // The plaintext is re-encrypted with the new folder key; the proxy is left
                    // open for the caller.
                    if (EncryptFileWithFolderKey(newFolderKey, decryptedFilename, out string encryptedFilename) == SecurityResponse.Type.Success)
                    {
                        try
                        {
                            // Upload rotated version
                            using (FileStream fileStream = new FileStream(encryptedFilename, FileMode.Open))
                            {
                                // The re-encrypted copy is uploaded beside the original under the
                                // stored path plus the rotated-file extension, for example
                                // "x/y.dat" becomes "x/y.dat" followed by that extension; the
                                // original path is not touched here.
                                string newPath = file.SecuredFileName + Application.Context.Instance.ProgramInfo.RotatedFileExension;
                                UploadFileRequest request = new UploadFileRequest()
                                {
                                    Stream = fileStream,
                                    Path = newPath,
                                };

                                proxyServer.UpdateFileToServer(request);
                            }
                        }
                        catch
                        {
                            // Exceptions while opening the local file or uploading are all mapped
                            // to EndpointNotFoundException.
                            result = RequestStatus.EndpointNotFoundException;
                        }
                        finally
                        {
                            // Both temporary files are removed whatever the upload outcome, as in
                            // MoveFile.
                            GVSecurity.FileShredder.DeleteFile(encryptedFilename);
                            FileItem.DestoryFile(decryptedFilename);
                        }
                    }
                    else
                    {
                        FileItem.DestoryFile(decryptedFilename);
                        result = RequestStatus.CouldNotUploadFile;
                    }
                }
                else
                {
                    FileItem.DestoryFile(downloadLocation);
                    result = RequestStatus.CouldNotDecryptFile;
                }
            }
            else
            {
                result = RequestStatus.CouldNotDownloadFile;
            }

            return result;
        }

        /// <summary>
        /// Encrypts a locally opened file with its folder key, which is recovered through the
        /// user's private key. If no share key exists for the folder and user, nothing is
        /// encrypted, the result stays OK and cipherFilename stays null. Any
        /// failure shows a warning and returns CouldNotUploadFile.
        /// </summary>
        public RequestStatus EncryptFile(ref IEvviTia proxy, OpenFile openFile, out string cipherFilename)
        {
            cipherFilename = null;
            RequestStatus result = RequestStatus.OK;

            // Get the sharekey
            FolderShareKey folderShareKey = proxy.GetFolderShareKeyOrNull(openFile.FolderId, openFile.UserId);
            if (folderShareKey != null)
            {
                try
                {
                    // Decrypt the users private key using the users password
                    string privateKeyPlaintext = SecurityContext.Instance.DecryptString(Application.Context.Instance.UserContext.User.PrivateKey, Application.Context.Instance.UserContext.Password);

                    // Share key is encrypted with RSA public key i.e. only the users private key can open it
                    string folderKeyPlaintext = SecurityContext.Instance.DecryptStringRSA(folderShareKey.Key, privateKeyPlaintext);

                    // The output file name is set through the out parameter only when this call
                    // runs; callers must check for OK before using cipherFilename.
                    if (SecurityContext.Instance.EncryptFile(new Password(folderKeyPlaintext, true), openFile.Filepath, out cipherFilename) != SecurityResponse.Type.Success)
                    {
                        result = RequestStatus.CouldNotUploadFile;
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.Instance.Log(ex);
                    result = RequestStatus.CouldNotUploadFile;
                }
            }

            // The warning text is chosen by status; for any status without a matching branch the
            // message box is still shown, but with an empty message.
            if (result != RequestStatus.OK)
            {
                string message = string.Empty;

                if (result == RequestStatus.AccessDenied)
                {
                    message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("UploadFileErrorNoAccess"), openFile.Filepath, Application.Context.Instance.ProgramInfo.ServerName);
                }
                else if (result == RequestStatus.CouldNotUploadFile)
                {
                    message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SecureFileError"), openFile.Filepath);
                }

                MessageBox.Show(message, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return result;
        }

        /// <summary>
        /// Reopens a file that already has a local open-file record. Pending local edits are
        /// uploaded first, then the file is marked for edit or view on both sides and launched.
        /// Returns AccessDenied if the server has no record of the file, or if another user holds
        /// it in edit. Returns Fail if there is no local record.
        /// </summary>
        public RequestStatus OpenAlreadyMarkedAsOpenFileInEditMode(ref ProjectList.ProjectListFileItem selectedFile, bool isEditing)
        {
            OpenFileController openFileController = new OpenFileController();
            // The local open-file record is keyed by the server file ID; without it there is
            // nothing to reopen and the method returns Fail.
            OpenFile existingOpenFile = openFileController.GetOrNullFromFileId(selectedFile.DataObject.Id);
            if (existingOpenFile != null)
            {
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = channelFactory.CreateChannel();

                    FileItem remoteFile = proxy.GetFileItemOrNull(selectedFile.DataObject);
                    // A file locked by the current user is allowed through, so the same user can
                    // reopen a file they already hold in edit.
                    if (remoteFile == null || (remoteFile.Status == (int)FileItem.FileStatus.Locked && remoteFile.CurrentUser != Application.Context.Instance.UserContext.CurrentUserName()))
                    {
                        return RequestStatus.AccessDenied;
                    }

                    // Check to see if the file has been changed since last closed. If so upload it.
                    if (existingOpenFile.Status == (int)OpenFileStatus.Status.OpenForEditing)
                    {
                        string currentFileHash = SecurityContext.Instance.GetFileHash(existingOpenFile.Filepath);
                        // The stored hash and a fresh hash of the local file are compared as
                        // character sequences; any difference means the local copy was changed
                        // since it was last saved.
                        if (!existingOpenFile.FileHash.SequenceEqual(currentFileHash))
                        {
                            // The remote record is fetched again by ID so the upload goes to the
                            // server's current SecuredFileName rather than a stale path.
                            FileItem currentRemoteFile = proxy.GetFileItemOrNull(new FileItem() { Id = existingOpenFile.FileId });
                            if (currentRemoteFile != null)
                            {
                                // If encryption fails, EncryptFile has already warned the user,
                                // and the method goes on to reopen the file without uploading the
                                // changes.
                                if (EncryptFile(ref proxy, existingOpenFile, out string cipherFilename) == RequestStatus.OK)
                                {
                                    try
                                    {
                                        using (FileStream fileStream = new FileStream(cipherFilename, FileMode.Open))
                                        {
                                            UploadFileRequest request = new UploadFileRequest()
                                            {
                                                Stream = fileStream,
                                                Path = currentRemoteFile.SecuredFileName,
                                            };

                                            proxy.UpdateFileToServer(request);
                                            proxy.AddFileEvent(new FileHistory()
                                            {
                                                EventType = (int)FileHistory.FileHistoryEventType.ChangedPassword,
                                                FileID = currentRemoteFile.Id,
                                                User = existingOpenFile.UserName,
                                            });

                                            proxy.AddUserHistoryEvent(new UserHistory()
                                            {
                                                ClientComputer = Environment.MachineName,
                                                EventType = UserHistoryEventType.ChangeFileContents,
                                                Notes = currentRemoteFile.SecuredFileName,
                                                UserId = existingOpenFile.UserId
                                            });

                                            // The stored hash is replaced only after the upload
                                            // and history calls succeed, so a failed upload leaves
                                            // the old hash and the change is detected again next
                                            // time; it is persisted by the Update call below.
                                            existingOpenFile.FileHash = currentFileHash;
                                        }

                                        GVSecurity.FileShredder.DeleteFile(cipherFilename);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.Logger.Instance.Log(ex);
                                        // Returning here skips the status change and the process
                                        // start, so a failed upload leaves the file unopened.
                                        return RequestStatus.CouldNotUploadFile;
                                    }
                                }
                            }
                        }
                    }

                    // Status is written locally before the server record changes, and the file is
                    // started unless an attempted upload threw.
                    existingOpenFile.Status = isEditing ? (int)OpenFileStatus.Status.OpenForEditing : (int)OpenFileStatus.Status.OpenForViewing;
                    openFileController.Update(existingOpenFile);

                    // Edit locks the file to the current user on the server; view sets it to Ready
                    // with no current user, which also releases a lock the user held.
                    if (isEditing)
                    {
                        selectedFile.DataObject.Status = (int)FileItem.FileStatus.Locked;
                        selectedFile.DataObject.CurrentUser = Application.Context.Instance.UserContext.CurrentUserName();
                    }
                    else
                    {
                        selectedFile.DataObject.Status = (int)FileItem.FileStatus.Ready;
                        selectedFile.DataObject.CurrentUser = string.Empty;
                    }

                    proxy.UpdateFile(selectedFile.DataObject, Application.Context.Instance.UserContext.CurrentUserName());
                    // The local plaintext path is opened with whatever the system associates with
                    // it, not through the helper process used by DownloadAndOpenFile.
                    Process.Start(existingOpenFile.Filepath);
                    return RequestStatus.OK;
                }
            }
            else
            {
                return RequestStatus.Fail;
            }
        }

        public RequestStatus DownloadFilesToLocal(string destinationFolder, List<DorriNor.ProjectList.ProjectListFileItem> selectedFiles, Window parent, ref List<string> downloadFailures)
        {
            try
            {
                RequestStatus status = RequestStatus.OK;
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = channelFactory.CreateChannel();

                    // Get the folder key from the first item
                    ProjectList.ProjectListFileItem firstFileItem = selectedFiles.FirstOrDefault();
                    // An empty selection is reported with the same no-access message and
                    // AccessDenied status as a missing share key.
                    if (firstFileItem == null)
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFolderShareKey"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return RequestStatus.AccessDenied;
                    }
                    FolderShareKey folderKey = proxy.GetFolderShareKeyOrNull(firstFileItem.DataObject.ParentFolder, Application.Context.Instance.UserContext.User.Id);
                    if (folderKey == null)
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFolderShareKey"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return RequestStatus.AccessDenied;
                    }

                    List<string> downloadFailuresLocal = new List<string>();

                    foreach (var item in selectedFiles)
                    {
                        // The note names the destination folder so each file's Downloaded history
                        // event records where it went.
                        string downloadNote = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DownlloadedTo"), destinationFolder);
                        string destinationPath = string.Empty;
                        // Status and destinationPath are assigned inside the lambda and read on
                        // the next line, so this relies on Execute having run the action before it
                        // returns.
                        Controls.ProgressBars.ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("DownloadingFile"), () => { status = FileManager.DownloadFileToLocalFolder(ref proxy, item.DataObject.ParentFolder, item.DataObject, FileHistory.FileHistoryEventType.Downloaded, downloadNote, destinationFolder, out destinationPath); }, new Controls.ProgressBars.ProgressDialogSettings(true, false, false, 100));

                        if (status == RequestStatus.OK)
                        {
                            Controls.ProgressBars.ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("Decrypting"), () =>
                            {
                                // The share key from the first file is used here for every item in
                                // the loop.
                                if (DecryptFileWithShareKey(folderKey.Key, destinationPath, item.DataObject.Filename, out string plaintextFilename) != SecurityResponse.Type.Success)
                                {
                                    // If status is good but we couldn't decrypt, mess with the return code
                                    status = RequestStatus.CouldNotDecryptFile;
                                    downloadFailuresLocal.Add(item.DataObject.Filename);
                                }
                            }, new Controls.ProgressBars.ProgressDialogSettings(false, false, true, 0));
                        }
                        else
                        {
                            downloadFailuresLocal.Add(item.DataObject.Filename);
                        }
                    }

                    // The caller's list is replaced, not appended to, so it holds only failures
                    // from this call.
                    downloadFailures = downloadFailuresLocal;
                }

                return status;
            }
            catch
            {
                return RequestStatus.Fail;
            }
        }

        public RequestStatus DownloadAndOpenFile(ref ProjectList.ProjectListController projectListController, Controls.ProjectTree.ProjectTreeFolderItem projectTreeFolderItem, ProjectList.ProjectListFileItem projectListFileItem, FileHistoryEventType fileHistoryEvent, Window parent)
        {
            try
            {
                RequestStatus status = RequestStatus.OK;
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia proxy = channelFactory.CreateChannel();
                    // The share key is fetched before the download so a user without access to the
                    // folder is stopped without downloading anything.
                    FolderShareKey folderKey = proxy.GetFolderShareKeyOrNull(projectListFileItem.DataObject.ParentFolder, Application.Context.Instance.UserContext.User.Id);
                    if (folderKey == null)
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToFolderShareKey"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return RequestStatus.AccessDenied;
                    }

                    string destinationPath = string.Empty;
                    // Status and destinationPath come back through the lambda and are read
                    // immediately after, which requires Execute to finish the action first.
                    Controls.ProgressBars.ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("DownloadingFile"), () => { status = FileManager.DownloadFile(ref proxy, projectTreeFolderItem.DataObject, projectListFileItem.DataObject, fileHistoryEvent, "", true, out destinationPath); }, new Controls.ProgressBars.ProgressDialogSettings(true, false, false, 100));

                    if (status == RequestStatus.OK)
                    {
                        Controls.ProgressBars.ProgressDialog.Execute(parent, ResourceStringManager.Instance.ResourceManager.GetString("Decrypting"), () =>
                        {
                            // On success the plaintext copy is handed to the helper process, the
                            // file is added to the user's recent list, and a user history event
                            // records whether it was opened for edit or view.
                            if (DecryptFileWithShareKey(folderKey.Key, destinationPath, projectListFileItem.DataObject.Filename, out string plaintextFilename) == SecurityResponse.Type.Success)
                            {
                                RecentFileController.Add(projectListFileItem.DataObject.Id, Application.Context.Instance.UserContext.User.Id);
                                CreateAndStartFileOpenProcess(plaintextFilename, projectListFileItem.DataObject.Id, projectListFileItem.DataObject.ParentFolder, fileHistoryEvent);

                                proxy.AddUserHistoryEvent(new UserHistory()
                                {
                                    ClientComputer = Environment.MachineName,
                                    EventType = (fileHistoryEvent == FileHistoryEventType.Edited ? UserHistoryEventType.OpenFileForEditing : UserHistoryEventType.OpenFileForViewing),
                                    UserId = Application.Context.Instance.UserContext.User.Id,
                                    Notes = projectListFileItem.DataObject.SecuredFileName,
                                });
                            }
                            else
                            {
                                // A decrypt failure replaces the OK download status, so none of
                                // the status branches below match it and no message is shown here.
                                status = RequestStatus.CouldNotDecryptFile;
                            }
                        }, new Controls.ProgressBars.ProgressDialogSettings(false, false, true, 0));
                    }

                    if (status == RequestStatus.OK)
                    {
                        // Only an edit marks the item as locked locally; opening for view leaves
                        // the list entry unchanged.
                        if (fileHistoryEvent == FileHistoryEventType.Edited)
                        {
                            projectListFileItem.DataObject.Status = (int)FileItem.FileStatus.Locked;
                            projectListFileItem.DataObject.CurrentUser = Application.Context.Instance.UserContext.CurrentUserName();
                            projectListController.UpdateProjectFileItem(projectTreeFolderItem.DataObject.ID, projectListFileItem);
                        }
                    }
                    else if (fileHistoryEvent == FileHistoryEventType.Edited && status == RequestStatus.AssetIsLocked)
                    {
                        FileItem remoteFile = proxy.GetFileItemOrNull(projectListFileItem.DataObject);
                        string message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileStatusMessageLocked"), projectListFileItem.DataObject.Filename);
                        if (remoteFile != null && remoteFile.CurrentUser == Application.Context.Instance.UserContext.CurrentUserName())
                        {
                            message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileAlreadyLockedForEditing"), remoteFile.Filename);
                        }

                        MessageBox.Show(message, ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (status == RequestStatus.AccessDenied)
                    {
                        MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("NoAccessToSelectedFile"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else if (status == RequestStatus.AssetDoesNotExist)
                    {
                        // Only managers are offered removal of a record whose file is missing on
                        // the server; other users only see an error.
                        if (Application.Context.Instance.UserContext.LoggedInAsManager())
                        {
                            // Prompt to delete off the project tree. The file doesn't exist on the file server
                            if (MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DownloadFileDoesNotExist_Admin"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                RequestStatus deleteStatus = proxy.DeleteFile(projectListFileItem.DataObject, Application.Context.Instance.UserContext.CurrentUserName(), true, false, true);
                                if (deleteStatus == RequestStatus.OK)
                                {
                                    // Remove the file from the project list
                                    projectListController.RemoveProjectFileItem(projectTreeFolderItem.DataObject.ID, projectListFileItem);
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("DownloadFileDoesNotExist_User"), ResourceStringManager.Instance.ResourceManager.GetString("Title")), ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }

                    ((IClientChannel)proxy).Close();
                }

                return status;
            }
            catch
            {
                // Any exception, including one from a message box or list update, is replaced by
                // GhostServiceException, and the original exception is not passed on.
                throw new GhostServiceException();
            }
        }

        public SecurityResponse.Type DecryptFileWithShareKey(string folderShareKey, string destinationPath, string filename, out string plaintextFilename)
        {
            // Unwraps the key in two stages: the password opens the private key, the private key
            // opens the RSA-wrapped share key, and the resulting folder key decrypts the file.
            SecurityResponse.Type decryptStatus;
            plaintextFilename = null;
            try
            {
                // Decrypt user private key using users password
                string privateKeyPlaintext = SecurityContext.Instance.DecryptString(Application.Context.Instance.UserContext.User.PrivateKey, Application.Context.Instance.UserContext.Password);

                // Share key is encrypted with RSA public key i.e. only the users private key can open it
                string folderKeyPlaintext = SecurityContext.Instance.DecryptStringRSA(folderShareKey, privateKeyPlaintext);

                // plaintextFilename is passed by ref so DecryptFile can set it; it stays null when
                // DecryptFile does not set it or throws.
                decryptStatus = SecurityContext.Instance.DecryptFile(new Password(folderKeyPlaintext), destinationPath, filename, ref plaintextFilename);
            }
            catch
            {
                // Any exception in either key step or the file decrypt is reported as
                // DecryptionFailed, so callers see one failure value.
                decryptStatus = SecurityResponse.Type.DecryptionFailed;
            }
            return decryptStatus;
        }

        /// <summary>
        /// Used when the caller already holds the plaintext folder key, as in MoveFile and
        /// ChangeFilePassword, so no private key step is needed.
        /// </summary>
        private SecurityResponse.Type DecryptFileWithFolderKey(string folderKey, string destinationPath, string filename, out string plaintextFilename)
        {
            SecurityResponse.Type decryptStatus;
            plaintextFilename = null;
            try
            {
                // Folder key is plaintext
                decryptStatus = SecurityContext.Instance.DecryptFile(new Password(folderKey), destinationPath, filename, ref plaintextFilename);
            }
            catch
            {
                decryptStatus = SecurityResponse.Type.DecryptionFailed;
            }
            return decryptStatus;
        }

        /// <summary>
        /// Callers only compare the result with Success, so any other value, including the one
        /// returned from the catch, counts as an encryption failure.
        /// </summary>
        private SecurityResponse.Type EncryptFileWithFolderKey(string folderKey, string filename, out string encryptedFilename)
        {
            SecurityResponse.Type encryptedStatus;
            encryptedFilename = null;
            try
            {
                // Folder key is plaintext
                encryptedStatus = SecurityContext.Instance.EncryptFile(new Password(folderKey), filename, out encryptedFilename);
            }
            catch
            {
                encryptedStatus = SecurityResponse.Type.DecryptionFailed;
            }
            return encryptedStatus;
        }

        private string GetCommandArgsForFileOpen(string plaintextFilename, int fileId, int folderId, bool downloadForEdit)
        {
            // The helper process reads these nine values by position; only the file name and user
            // name are quoted, so the remaining values must not contain spaces or the positions
            // would shift.
            return string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8} ",
                                 QuoteArgument(plaintextFilename),
                                 fileId,
                                 folderId,
                                 QuoteArgument(Application.Context.Instance.UserContext.CurrentUserName()),
                                 Application.Context.Instance.UserContext.User.Id,
                                 Application.Context.Instance.UserContext.Password.Ciphertext,
                                 downloadForEdit ? "Edit" : "View",
                                 Application.Context.Instance.ProgramInfo.ServerName,
                                 Application.Context.Instance.ProgramInfo.ServerPort);
        }

        /// <summary>
        /// Quotes a value for a Windows command line so it reaches the helper process as one
        /// argument with its backslashes and quotes intact; null is treated as an empty string and
        /// becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    // Backslashes are only counted here, because how many to write depends on
                    // whether a quote follows them.
                    backslashes++;
                    continue;
                }

                // Backslashes before a quote are doubled and one more is added to escape the quote
                // itself: a\" becomes a\\\"; backslashes before any other character pass through
                // unchanged.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private void CreateAndStartFileOpenProcess(string plaintextFilename, int fileId, int folderId, FileHistoryEventType fileHistoryEvent)
        {
            // Start the process
            string fileToOpen = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), Application.Context.Instance.ProgramInfo.DorriNorFileControllerName);
            Process newProcess = new Process();
            // Edit or view is chosen from the history event: only Edited passes true, so any other
            // event opens the file for viewing.
            string args = GetCommandArgsForFileOpen(plaintextFilename, fileId, folderId, fileHistoryEvent == FileHistoryEventType.Edited);
            newProcess.StartInfo.FileName = fileToOpen;
            newProcess.StartInfo.Arguments = args;
            newProcess.StartInfo.Verb = "Open";
            // The helper is started directly, without the shell and without a window; the
            // arguments above are passed to it as built.
            newProcess.StartInfo.UseShellExecute = false;
            newProcess.StartInfo.CreateNoWindow = true;
            newProcess.EnableRaisingEvents = true;
            newProcess.Start();
        }

        /// <summary>
        /// Deletes dir and every directory below it that holds no files, working bottom-up; the
        /// directory passed in is removed as well if it ends up empty.
        /// </summary>
        public static void DeleteEmptyDirs(string dir)
        {
            try
            {
                // Children are handled before the parent is checked, so a chain a/b/c of empty
                // directories is removed as c, then b, then a in one call.
                foreach (var d in Directory.EnumerateDirectories(dir))
                {
                    DeleteEmptyDirs(d);
                }

                var entries = Directory.EnumerateFileSystemEntries(dir);

                // Entries are read after the recursive pass, so subdirectories removed above no
                // longer count against the parent.
                if (!entries.Any())
                {
                    try
                    {
                        // Delete failures of any type are swallowed, so a directory that cannot be
                        // removed is left in place without stopping the walk.
                        Directory.Delete(dir);
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (DirectoryNotFoundException) { }
                    catch (Exception) { }
                }
            }
            catch (UnauthorizedAccessException) { }
        }
    }
}
