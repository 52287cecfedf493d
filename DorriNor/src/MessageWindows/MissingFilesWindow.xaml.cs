/*
 * Lists file records passed in by the caller and lets the user resolve one selected record at a
 * time on the server. Both action buttons open a WCF channel with one-minute timeouts and call a
 * server delete operation for the selected item. On success they remove the item from the shared
 * list, rebind the view and set FilesWereUpdated. The preserve path calls DeleteFileRecord with
 * the current user name. The delete path calls DeleteFileRecords with name and password, then
 * records a purge history event. Any exception is logged and rethrown as GhostServiceException.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using Application;
using DataControllers;
using DataObjects.Model;
using DorriNor.Common;
using DalmeTro;
using EvviTia;
using Utils;

namespace DorriNor.MessageWindows
{
    /// <summary>
    /// Interaction logic for MissingFilesWindow.xaml
    /// </summary>
    public partial class MissingFilesWindow
    {
        #region Properties

        /// <summary>
        /// Starts false and turns true after the first successful server change; nothing here sets
        /// it back to false.
        /// </summary>
        public bool FilesWereUpdated { get; set; }

        /// <summary>
        /// Holds the caller's own list reference, so removals made here also show in the list the
        /// caller passed in.
        /// </summary>
        private List<FileItem> FilesWithIssues { get; set; }

        #endregion Properties

        #region Constructors

        public MissingFilesWindow(List<FileItem> filesWithIssues)
        {
            InitializeComponent();
            FilesWereUpdated = false;
            FilesWithIssues = filesWithIssues;
            StringUtils.FormatAndAddStringToControl(ref OptionsLabel,
                ResourceStringManager.Instance.ResourceManager.GetString("MissingFilesOoptions"));
            FileList.ItemsSource = FilesWithIssues;
        }

        #endregion Constructors

        #region PreserveFileButton_Click

        private void PreserveButton_Click(object sender, RoutedEventArgs e)
        {
            if (FileList.SelectedItem is FileItem selectedFileItem)
            {
                try
                {
                    // The index is captured before the removal so the selection can move to the
                    // neighbouring row afterwards.
                    var selectIndex = FileList.SelectedIndex;
                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var channel = channelFactory.CreateChannel();
                        // Any status other than OK leaves the list untouched and only shows an
                        // error box.
                        if (channel.DeleteFileRecord(selectedFileItem, Context.Instance.UserContext.CurrentUserName()) ==
                            RequestStatus.OK)
                        {
                            FilesWithIssues.Remove(selectedFileItem);
                            // Clearing ItemsSource first forces the ListView to re-read the plain
                            // List, which raises no change notifications itself.
                            FileList.ItemsSource = null;
                            FileList.ItemsSource = FilesWithIssues;
                            // Selects the row just above the removed one, or row 0 when the first
                            // row was removed. For example, removing index 3 selects index 2, and
                            // removing index 0 selects the new index 0.
                            FileList.SelectedIndex = selectIndex - 1 < 0 ? 0 : selectIndex - 1;
                            FileList.ScrollIntoView(FileList.SelectedItem);
                            FilesWereUpdated = true;
                        }
                        else
                        {
                            MessageBox.Show(
                                ResourceStringManager.Instance.ResourceManager.GetString("ValidateRepoFixFileError"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }

                        ((IClientChannel)channel).Close();
                    }
                }
                catch (Exception exception)
                {
                    Logger.Instance.Log(exception, true);
                    // The original exception only reaches the log; the caller gets a new
                    // GhostServiceException with no inner exception.
                    throw new GhostServiceException();
                }
            }
        }

        #endregion PreserveFileButton_Click

        #region DeleteFileRecordButton_Click

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (FileList.SelectedItem is FileItem selectedFileItem)
            {
                try
                {
                    var selectIndex = FileList.SelectedIndex;
                    using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                    {
                        var channel = channelFactory.CreateChannel();
                        // The server operation takes a list, so the single selected item is
                        // wrapped in a one-element list.
                        var items = new List<FileItem>();
                        items.Add(selectedFileItem);
                        if (channel.DeleteFileRecords(items, Context.Instance.UserContext.User.Name, Context.Instance.UserContext.User.Password)
                            == RequestStatus.OK)
                        {
                            FilesWithIssues.Remove(selectedFileItem);
                            FileList.ItemsSource = null;
                            FileList.ItemsSource = FilesWithIssues;
                            FileList.SelectedIndex = selectIndex - 1 < 0 ? 0 : selectIndex - 1;
                            FileList.ScrollIntoView(FileList.SelectedItem);
                            FilesWereUpdated = true;

                            // Adds one PurgeFileRecord history event per deleted item, with the
                            // item's file path as Notes.
                            foreach (FileItem item in items)
                            {
                                channel.AddUserHistoryEvent(new UserHistory()
                                {
                                    ClientComputer = Environment.MachineName, EventType = UserHistory.UserHistoryEventType.PurgeFileRecord,
                                    UserId = Context.Instance.UserContext.User.Id, Notes = item.Filepath
                                });
                            }
                        }
                        else
                        {
                            MessageBox.Show(
                                ResourceStringManager.Instance.ResourceManager.GetString("ValidateRepoFixFileError"),
                                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }

                        ((IClientChannel)channel).Close();
                    }
                }
                catch (Exception exception)
                {
                    Logger.Instance.Log(exception, true);
                    throw new GhostServiceException();
                }
            }
        }

        #endregion DeleteFileRecordButton_Click

        /// <summary>
        /// Both actions work on exactly one item, so the buttons are enabled only while a single
        /// row is selected.
        /// </summary>
        private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FileList.SelectedItems.Count == 1)
            {
                PreserveButton.IsEnabled = true;
                DeleteButton.IsEnabled = true;
            }
            else
            {
                PreserveButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
            }
        }
    }
}
