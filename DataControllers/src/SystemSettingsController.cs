/*
 * Keeps one SystemSettings row in the server database and reads settings from it, using fixed
 * fallbacks when the row is missing. AddOrUpdate inserts when the table is empty and updates
 * otherwise. GetInactivityTimeout also creates the row with defaults on first use, while
 * UsersShouldValidateEmailAddress only returns a default.
 */
using DataObjects;
using DataObjects.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace DataControllers
{
    public class SystemSettingsController
    {
        #region systemsettingscontroller
        public RequestStatus AddOrUpdate(SystemSettings systemSettings)
        {
            try
            {
                RequestStatus result = RequestStatus.Fail;
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = string.Format("SELECT * from SystemSettings limit 1");

                    // Neither the insert count nor the update count is checked, so both branches
                    // report OK unless an exception is thrown.
                    if (connection.Query<SystemSettings>(query).Count() == 0)
                    {
                        connection.Insert(systemSettings);
                        result = RequestStatus.OK;
                    }
                    else
                    {
                        connection.Update(systemSettings);
                        result = RequestStatus.OK;
                    }
                }

                return result;
            }
            catch(Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return RequestStatus.DatabaseBusy;
            }
        }

        public SystemSettings GetOrNull()
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    string query = string.Format("SELECT * from SystemSettings limit 1");
                    
                    List<SystemSettings> results = connection.Query<SystemSettings>(query);
                    if ( results.Count() > 0)
                    {
                        return results.FirstOrDefault();
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, true);
                return null;
            }
        }

        /// <summary>
        /// Returns the stored timeout. When no row exists, it writes defaults of 5 with email
        /// validation on and returns 5. The AddOrUpdate result is not read, so 5 comes back even if
        /// that write failed, and the next call tries again.
        /// </summary>
        public int GetInactivityTimeout()
        {
            SystemSettings settings = GetOrNull();
            if (settings != null)
            {
                return settings.InactivityTimeout;
            }

            SystemSettings newSettings = new SystemSettings { InactivityTimeout = 5, UsersShouldValidateEmailAddress = true };

            AddOrUpdate(newSettings);

            return newSettings.InactivityTimeout;
        }

        public bool UsersShouldValidateEmailAddress()
        {
            SystemSettings settings = GetOrNull();
            if (settings != null)
            {
                return settings.UsersShouldValidateEmailAddress;
            }

            // Unlike GetInactivityTimeout, a missing row is not created here. True is returned,
            // the same value that method stores by default.
            return true;
        }
        #endregion
    }
}
