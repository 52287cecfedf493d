/*
 * Reads and writes the Entitlement row in the server database, which holds the Users and Servers
 * counts. Every reader takes the first row the table returns, and AddEntitlement refuses to insert
 * while any row exists. Errors are logged and give 0, null or DatabaseBusy.
 */
using DataObjects;
using System;
using System.Linq;
using Utils;
using DataObjects.Model;

namespace DataControllers
{
    public class LicenceController
    {
        #region licence controller
        /// <summary>
        /// When the table is empty, FirstOrDefault gives null and reading Users throws. The catch
        /// then logs this and returns 0, the same value as a stored zero. GetServerEntitlement
        /// behaves the same way.
        /// </summary>
        public int GetUserEntitlement()
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    return connection.Table<Entitlement>().FirstOrDefault().Users;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return 0;
            }
        }

        public int GetServerEntitlement()
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    return connection.Table<Entitlement>().FirstOrDefault().Servers;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return 0;
            }
        }

        public Entitlement Entitlement
        {
            get
            {
                try
                {
                    using (var connection = ServerDatabase.Instance.Connection)
                    {
                        return connection.Table<Entitlement>().FirstOrDefault();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(ex, true);
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns AssetAlreadyExists when any row exists, OK when the insert adds one row, and
        /// Fail otherwise.
        /// </summary>
        public RequestStatus AddEntitlement(Entitlement entitlement)
        {
            try
            {
                RequestStatus result = RequestStatus.Fail;
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (connection.Table<Entitlement>().Count() > 0)
                    {
                        result = RequestStatus.AssetAlreadyExists;
                    }
                    else if (connection.Insert(entitlement) == 1)
                    {
                        result = RequestStatus.OK;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Returns OK only when the update changed exactly one row. Otherwise it returns Fail, for
        /// example when the table is empty.
        /// </summary>
        public RequestStatus UpdateEntitlement(Entitlement entitlement)
        {
            try
            {
                RequestStatus result = RequestStatus.Fail;
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (connection.Update(entitlement) == 1)
                    {
                        result = RequestStatus.OK;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        #endregion
    }
}
