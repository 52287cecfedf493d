/*
 * Wraps a FileItem for display in a project list by copying its status, user, size, date and flags
 * into properties a view can bind to. The constructor and UpdateView copy values from the wrapped
 * item. UpdateStatus and UpdateUser write into the wrapped item and its display copies together,
 * then raise PropertyChanged. Refresh reloads the wrapped item from the server.
 */
using System.Resources;
using DataControllers;
using DataObjects.Model;
using Database;
using DalmeTro;
using EvviTia;
using System.ComponentModel;
using System.ServiceModel;

namespace DorriNor.ProjectList
{
    public class ProjectListFileItem : INotifyPropertyChanged
    {
        #region Implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        #endregion Implement INotifyPropertyChanged

        /// <summary>
        /// Backing field for DataObject; the display properties hold copies of its values, not live
        /// views of it.
        /// </summary>
        FileItem _dataObject;

        public FileItem DataObject
        {
            get { return _dataObject; }
            set { _dataObject = value; }
        }

        public string Status { get; set; }
        public string CurrentUser { get; set; }

        public bool IsDeleted { get; set; }
        public string Filesize { get; set; }
        public string LastDate { get; set; }

        public string FavourtieIcon { get; set; }

        public bool IsMissing { get; set; }

        public ProjectListFileItem(FileItem fileItem)
        {
            DataObject = fileItem;
            // fileItem must not be null, because it is dereferenced here right after being stored.
            // The stored integer status is cast to FileStatus to get its display text.
            FileItem.FileStatus fileStatus = (FileItem.FileStatus) fileItem.Status;
            Status = fileStatus.AsString();
            CurrentUser = fileItem.CurrentUser;
            Filesize = fileItem.FilesizeLabel;
            LastDate = fileItem.LastEditDate;
            IsDeleted = fileItem.Deleted;
            IsMissing = fileItem.Missing;
        }

        public void UpdateView()
        {
            // Re-reads the display copies from DataObject, for example after Refresh has swapped
            // it. Unlike UpdateStatus, it leaves IsDeleted and IsMissing as they are and raises no
            // PropertyChanged events.
            FileItem.FileStatus fileStatus = (FileItem.FileStatus)DataObject.Status;
            Status = fileStatus.AsString();
            CurrentUser = DataObject.CurrentUser;
            Filesize = DataObject.FilesizeLabel;
            LastDate = DataObject.LastEditDate;
        }

        public void UpdateStatus(FileItem.FileStatus status)
        {
            // The integer in DataObject and the Status string are both set from the same enum
            // value, so they always agree.
            DataObject.Status = (int)status;
            Status = status.AsString();
            IsDeleted = DataObject.Deleted;
            IsMissing = DataObject.Missing;
            OnPropertyChanged(new PropertyChangedEventArgs("Status"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsDeleted"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsMissing"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUser"));
            OnPropertyChanged(new PropertyChangedEventArgs("LastEditDate"));
            OnPropertyChanged(new PropertyChangedEventArgs("FilesizeLabel"));
        }

        public void UpdateUser(string username)
        {
            // Writes both the wrapped item and its display copy so the two stay in step.
            DataObject.CurrentUser = username;
            CurrentUser = username;
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUser"));
        }

        /// <summary>
        /// Asks the server for a current copy of the item's FileItem and replaces DataObject only
        /// when one comes back; a null answer keeps the old object. Any failure is swallowed and
        /// leaves the item unchanged. The display strings keep their old values until UpdateView is
        /// called.
        /// </summary>
        public static void Refresh(ref ProjectListFileItem projectListFileItem)
        {
            try
            {
                using (var channelFactory =
                   EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    IEvviTia channel = channelFactory.CreateChannel();
                    FileItem fileItem = channel.GetFileItemOrNull(projectListFileItem.DataObject);
                    if (fileItem != null)
                        projectListFileItem.DataObject = fileItem;
                    ((ICommunicationObject)channel).Close();
                }
            }
            catch
            {
            }

        }
    }
}
