/*
 * Lets the user copy selected project files to a chosen folder, re-encrypting each one under a
 * password typed into a dialog. ShareFiles first shows FileSharingWindow. Only when that returns
 * true are DestinationFolder, Password and CopyReaderApp set and a job posted to JobBoard. A
 * BackgroundWorker then opens a service channel, optionally copies the reader app, and for each
 * file gets the folder share key, downloads the file, decrypts it with that key and the user's
 * private key, re-encrypts it with the share password and moves it into the destination. Per-file
 * failures are collected through AddError, and the completion handler shows either a success toast
 * or the issue report before removing the job.
 */
using DataControllers;
using DataObjects;
using DataObjects.Model;
using DorriNor.ProjectList;
using DalmeTro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Windows;

namespace DorriNor
{
    public class FileShareManager
    {


        /// <summary>
        /// Read by the worker loop and counted for the progress maximums, so it must be set before
        /// ShareFiles; if it is null, the exception is thrown inside the worker and arrives through
        /// RunWorkerCompleted's Error.
        /// </summary>
        public List<ProjectListFileItem> FilesToShare { get; set; }
        /// <summary>
        /// The progress window, toast manager and JobBoard are used without checks, so the caller
        /// must set them before ShareFiles.
        /// </summary>
        public Controls.ProgressBars.ProgressWindow ProgressWindow { get; set; }
        public Controls.Toast.ToastManager ToastManager { get; set; }
        /// <summary>
        /// Passed unchanged to every DownloadFile call together with the individual file item.
        /// </summary>
        public FolderItem FolderItem { get; set; }

        /// <summary>
        /// Filled only by ShowUI when the dialog returns true, and read from the worker thread for
        /// every file.
        /// </summary>
        string DestinationFolder { get; set; }
        string Password { get; set; }

        public JobBoard JobBoard { get; set; }
        bool CopyReaderApp { get; set; }
        /// <summary>
        /// One localized message per failed file or escaped worker exception; a non-empty list
        /// makes the completion handler show the issue report instead of the success toast.
        /// </summary>
        List<string> ItemsThatFailedSharing = new List<string>();

        public FileShareManager()
        {
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, so only an explicit true counts; on cancel or close
        /// the fields keep their previous values and the method returns false.
        /// </summary>
        bool ShowUI(Window owner)
        {
            FileSharingWindow myDialog = new FileSharingWindow();
            myDialog.Owner = owner;

            Nullable<bool> dialogResult = myDialog.ShowDialog();

            if (dialogResult == true)
            {
                DestinationFolder = myDialog.BackupLocationEdit.Text;
                Password = myDialog.PasswordEdit.Password;
                CopyReaderApp = myDialog.IncludeGVReaderCheck.IsChecked == true;
                return true;
            }

            return false;
        }



        public void ShareFiles(Window owner)
        {

            // A cancelled dialog ends here, before any job is posted or progress shown.
            if (ShowUI(owner) == false)
                return;

            try
            {
                // The returned id is captured by the completion handler so the same job is removed
                // when the work ends.
                int job = JobBoard.Post(new JobBoard.Job { Zone = JobBoard.JobZone.ProjectFiles, Type = JobBoard.JobType.SharingFiles });

                BackgroundWorker bw = new BackgroundWorker();


                // Set the WorkerReportsProgress property to true. 
                bw.WorkerReportsProgress = true;

                // Shown on the calling thread before the worker starts; RunWorkerCompleted marks
                // it complete and hides it.
                ProgressWindow.Show();

                bw.DoWork += (s, ee) =>
                {

                    // The using block disposes the factory when the worker body ends, after the
                    // channel is closed below.
                    using (ChannelFactory<IEvviTia> channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        IEvviTia clt = channelFactory.CreateChannel();

                        DorriNor.Model.FileManager ioManager = new DorriNor.Model.FileManager();

                        // Sets the maximums from the file count before any StepProgress call
                        // advances them.
                        SetProgressInitialValues();
                        // Runs once before any file; an IO exception here ends the whole DoWork
                        // and is reported through ee.Error.
                        CopyReaderToShareLocation();

                        foreach (ProjectListFileItem item in FilesToShare)
                        {
                            // Progress advances before the access check, so skipped files still
                            // move the bar.
                            StepProgress(item.DataObject, ref bw);


                            // A null key means the current user has no share key for the file's
                            // parent folder; the file is recorded as denied and skipped.
                            FolderShareKey myShareKey = clt.GetFolderShareKeyOrNull(item.DataObject.ParentFolder, Application.Context.Instance.UserContext.User.Id);

                            if (myShareKey == null)
                            {
                                AddError(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileShareAccessDenied"), item.DataObject.Filename));
                                continue;
                            }

                            string downloadedFile = string.Empty;

                            string historyRemarks = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SharedTo"), DestinationFolder);

                            // The remark and the SentToDevice event type are passed with the
                            // download; downloadedFile receives the local path that the decryption
                            // step reads.
                            RequestStatus API_Status = ioManager.DownloadFile(ref clt, FolderItem, item.DataObject, FileHistory.FileHistoryEventType.SentToDevice, historyRemarks, true, out downloadedFile);

                            if (API_Status == RequestStatus.OK)
                            {
                                string decryptedFile = string.Empty;

                                // Decryption needs the folder share key plus the user's private
                                // key and password; decryptedFile receives the plaintext path used
                                // by the re-encryption.
                                if (GVSecurity.SecurityContext.Instance.DecryptFileWithShareKey(myShareKey.Key, Application.Context.Instance.UserContext.User.PrivateKey, Application.Context.Instance.UserContext.Password, downloadedFile, item.DataObject.Filename, out decryptedFile) == GVSecurity.SecurityResponse.Type.Success)
                                {
                                    string encryptedFile;

                                    if (GVSecurity.SecurityContext.Instance.EncryptFile(new GVSecurity.Password(Password), decryptedFile, out encryptedFile) == GVSecurity.SecurityResponse.Type.Success)
                                    {
                                        // The destination name comes from SecuredFileName, not
                                        // Filename, so the copy keeps the stored file's name.
                                        string fileName = System.IO.Path.GetFileName(item.DataObject.SecuredFileName);
                                        string newFilePath = System.IO.Path.Combine(DestinationFolder, fileName);

                                        // Note: We are not going to add the new file to the repo db. It is a copy
                                        try
                                        {
                                            // File.Move throws if the target exists, so any file
                                            // already at that path is shredded first; sharing the
                                            // same file twice therefore replaces the earlier copy.
                                            GVSecurity.FileShredder.DeleteFile(newFilePath, GVSecurity.FileShredder.ShredType.Safe);
                                            File.Move(encryptedFile, newFilePath);

                                            // Clean up - remove temp folder
                                            Directory.Delete(Path.GetDirectoryName(encryptedFile), true);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure in shredding, moving or cleanup is logged
                                            // and recorded for this file only, and the loop moves
                                            // on.
                                            Utils.Logger.Instance.Log(ex);
                                            AddError(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileShareUnexpectedIO"), item.DataObject.Filename));
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // When re-encryption fails, the decrypted copy is shredded
                                        // before the error is recorded.
                                        GVSecurity.FileShredder.DeleteFile(decryptedFile, GVSecurity.FileShredder.ShredType.Safe);
                                        AddError(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileShareUnexpectedCrypto"), item.DataObject.Filename));
                                    }


                                }
                                else
                                    AddError(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileShareUnexpectedCrypto"), item.DataObject.Filename));


                            }
                            else
                                AddError(string.Format(ResourceStringManager.Instance.ResourceManager.GetString("FileShareUnexpectedIO"), item.DataObject.Filename));


                        }
                        ((IClientChannel)clt).Close();
                    }

                };

                // A BackgroundWorker started from the UI thread raises this event on that thread;
                // the reported value is always 0 and is ignored, so the handler only refreshes the
                // window.
                bw.ProgressChanged += (s, ew) =>
                {
                    ProgressWindow.Update();
                };
                // ee.Error holds any exception that escaped DoWork; adding its message makes the
                // issue report appear even when no file failed on its own.
                bw.RunWorkerCompleted += (s, ee) =>
                {
                    ProgressWindow.Complete = true;
                    ProgressWindow.Hide();
                    if (ee.Error != null)
                    {
                        Utils.Logger.Instance.Log(ee.Error);
                        AddError(ee.Error.Message);
                    }
                    if (ShouldShowErrorWindow() == false)
                    {
                        ToastManager.ShowSuccess(ResourceStringManager.Instance.ResourceManager.GetString("Title"), ResourceStringManager.Instance.ResourceManager.GetString("FilesShareOK"));
                    }
                    else
                    {
                        ShowErrorWindow();
                    }

                    // ShowErrorWindow is modal, so the job is removed only after the user closes
                    // the report.
                    JobBoard.Remove(job);
                };

                // run long running task
                bw.RunWorkerAsync();

            }
            catch (Exception ex)
            {
                // Only exceptions thrown while setting up the worker land here; exceptions from
                // the file loop arrive through ee.Error instead.
                Utils.Logger.Instance.Log(ex);
            }
        }
        /// <summary>
        /// Copies the reader executable from the entry assembly's folder into a subfolder of the
        /// destination, overwriting any existing copy; it does nothing unless the checkbox was
        /// ticked.
        /// </summary>
        void CopyReaderToShareLocation()
        {
            if (CopyReaderApp)
            {
                string readerAppDestinationFolder = System.IO.Path.Combine(DestinationFolder, Application.Context.Instance.ProgramInfo.ReaderAppFolderName);

                if (Directory.CreateDirectory(readerAppDestinationFolder) != null)
                {

                    File.Copy(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), Application.Context.Instance.ProgramInfo.ReaderAppName), System.IO.Path.Combine(readerAppDestinationFolder, Application.Context.Instance.ProgramInfo.ReaderAppName), true);

                }

                return;
            }
        }
        void ShowErrorWindow()
        {
            // There were errors
            Controls.IssueReportWindow myDialog = new Controls.IssueReportWindow(ItemsThatFailedSharing, ResourceStringManager.Instance.ResourceManager.GetString("FileShareNotAllFilesShared"), "");
            myDialog.ShowDialog();
        }
        void AddError(string message)
        {
            ItemsThatFailedSharing.Add(message);
        }
        bool ShouldShowErrorWindow()
        {
            return ItemsThatFailedSharing.Count > 0;
        }

        /// <summary>
        /// Both bars use the file count as their maximum, so with 3 files each StepProgress call
        /// moves both bars by one of three steps.
        /// </summary>
        void SetProgressInitialValues()
        {
            ProgressWindow.OverallProgressMaximum = FilesToShare.Count();
            ProgressWindow.CurrentProcessProgressBarMaximum = FilesToShare.Count();

            ProgressWindow.OverallLabel = ResourceStringManager.Instance.ResourceManager.GetString("SharingFilesPleaseWait");
        }

        void StepProgress(FileItem fileItem, ref BackgroundWorker bw)
        {
            ProgressWindow.CurrentProcessLabel = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("Sharing"), fileItem.Filename);
            ProgressWindow.StepOverall();
            ProgressWindow.StepCurrent();
            // Flags the long-running display when Filesize exceeds 30 * 1000000 = 30,000,000; a
            // size of 45,000,000 sets it, while exactly 30,000,000 does not.
            ProgressWindow.ShowLongRunningProcess = fileItem.Filesize > (30 * 1000000);
            bw.ReportProgress(0);
        }

    }
}
