/*
 * Keeps per-user FolderItemView rows in the client database: a lookup by folder and user, an
 * insert, and single or batch updates. Each call opens its own ClientDatabase connection. The
 * write methods turn any exception into RequestStatus.Fail without logging, while the lookup
 * catches nothing.
 */
using DataObjects;
using Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataControllers
{
    public class FolderItemViewController
    {
        #region fileitem view controller
        /// <summary>
        /// Returns the view only when exactly one row matches both the folder and the username, so
        /// zero or duplicate rows give null. Database errors propagate to the caller.
        /// </summary>
        public DataObjects.Model.FolderItemView GetOrNull(int folderid, string username)
        {
            DataObjects.Model.FolderItemView folderView = null;

            using (var connection = ClientDatabase.Instance.Connection)
            {
                var views = connection.Table<DataObjects.Model.FolderItemView>().Where(v => v.Folder == folderid && v.Username == username);
                if (views.Count() == 1)
                {
                    folderView = views.ElementAt(0);
                }
            }

            return folderView;
        }

        public RequestStatus Add(DataObjects.Model.FolderItemView folderView)
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.Insert(folderView);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }

        public RequestStatus Update(DataObjects.Model.FolderItemView folderView)
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.Update(folderView);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }

        /// <summary>
        /// Updates every view inside one RunInTransaction call followed by Commit. Any exception
        /// gives Fail and is not logged, and an empty list returns OK.
        /// </summary>
        public RequestStatus Update(List<DataObjects.Model.FolderItemView> items)
        {
            RequestStatus result = RequestStatus.OK;

            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.RunInTransaction(() =>
                    {
                        foreach (DataObjects.Model.FolderItemView item in items)
                        {
                            connection.Update(item);
                        }
                    });

                    connection.Commit();
                }
            }
            catch
            {
                result = RequestStatus.Fail;
            }

            return result;
        }
        #endregion
    }
}
