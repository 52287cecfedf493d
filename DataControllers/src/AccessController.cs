/*
 * Keeps at most one access-right row per user in the server database, with read, delete, update
 * and add operations, and writes an audit Event on the same connection after each successful
 * change. Every method catches any exception, logs it and reports DatabaseBusy, so callers get a
 * status code instead of an exception. Delete relies on Get to find the row first, while update
 * and add run their own UserId lookup.
 */
using System;
using System.Linq;
using SQLite.Net;
using DataObjects.Model;
using DataObjects;
using Utils;

namespace DataControllers
{
    public class AccessController
    {
        /// <summary>
        /// Succeeds only when exactly one row matches the user; zero or several matches both give
        /// AssetDoesNotExist with access left null.
        /// </summary>
        public RequestStatus Get(int userID, out AccessRight access)
        {
            access = null;
            try
            {
                // The using block disposes the connection returned by
                // ServerDatabase.Instance.Connection when the block ends, including on the early
                // returns inside it.
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    TableQuery<AccessRight> query = sqlCon.Table<AccessRight>().Where(v => v.UserId == userID);
                    if (query.Count() == 1)
                    {
                        access = query.ElementAt(0);
                        return RequestStatus.OK;
                    }
                    else
                    {
                        access = null;
                        return RequestStatus.AssetDoesNotExist;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        public RequestStatus Delete(int userId, string username)
        {
            RequestStatus requestStatus = RequestStatus.OK;
            try
            {
                AccessRight accessRight;
                // Get opens and disposes its own connection before this one is taken; when Get
                // reports anything other than OK, nothing is deleted and the initial OK is
                // returned.
                if (Get(userId, out accessRight) == RequestStatus.OK)
                {
                    using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                    {
                        // A delete count other than 1 gives Fail and writes no event; the event is
                        // inserted only after the row is gone.
                        if (sqlCon.Delete(accessRight) != 1)
                            requestStatus = RequestStatus.Fail;
                        else
                        {
                            Event newEvent = new Event()
                            {
                                Username = username,
                                Source = String.Format("Access rights deleted for user {0}", userId),
                                Type = (int)EventType.AccessRightDeleted
                            };

                            sqlCon.Insert(newEvent);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                return RequestStatus.DatabaseBusy;
            }
            return requestStatus;
        }

        public RequestStatus UpdateAccessRight(AccessRight accessRight, String username)
        {
            RequestStatus requestStatus = RequestStatus.OK;
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    TableQuery<AccessRight> query = sqlCon.Table<AccessRight>().Where(v => v.UserId == accessRight.UserId);
                    if (query.Count() == 1)
                    {
                        // The caller's object takes the stored AccessId so the update addresses
                        // the existing row, which changes the object passed in. The update count
                        // is not checked, so the event is written whenever exactly one row
                        // matched.
                        AccessRight accessToUpdate = query.First();
                        accessRight.AccessId = accessToUpdate.AccessId;
                        sqlCon.Update(accessRight);
                        Event newEvent = new Event()
                        {
                            Username = username,
                            Source = String.Format("Access rights updated for user {0}", accessRight.UserId),
                            Type = (int)EventType.AccesssRightUpdated
                        };
                        sqlCon.Insert(newEvent);
                    }
                    else
                    {
                        requestStatus = RequestStatus.AssetDoesNotExist;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                requestStatus = RequestStatus.DatabaseBusy;
            }
            return requestStatus;
        }

        public RequestStatus AddAccessRight(AccessRight accessRight, String username)
        {
            RequestStatus requestStatus = RequestStatus.OK;
            try
            {
                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    // Adding is refused with AssetAlreadyExists when any row already exists for
                    // the user, which keeps the one-row-per-user rule that Get depends on.
                    if (sqlCon.Table<AccessRight>().Where(v => v.UserId == accessRight.UserId).Count() == 0)
                    {
                        sqlCon.Insert(accessRight);
                        Event newEvent = new Event()
                        {
                            Username = username,
                            Source = String.Format("Access right added for user {0}", accessRight.UserId),
                            Type = (int)EventType.AccessRightAdded
                        };
                        // The two inserts are separate statements: if the event insert throws, the
                        // access row stays written while DatabaseBusy is returned.
                        sqlCon.Insert(newEvent);
                    }
                    else
                    {
                        requestStatus = RequestStatus.AssetAlreadyExists;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(exception, true);
                requestStatus = RequestStatus.DatabaseBusy;
            }
            return requestStatus;
        }
    }
}
