/*
 * Reads and writes the single Settings row of the client database. AddOrUpdate runs a one-row
 * query to see whether any row exists, then either inserts or updates the given object. GetOrNew
 * returns the stored row, a new unsaved Settings when the table is empty, or null after logging an
 * error.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using DataObjects;
using Database;
using DataObjects.Model.Client;
using Utils;

namespace DataControllers.Client
{
    public class SettingsController
    {
        public RequestStatus AddOrUpdate(Settings settings)
        {
            try
            {
                var result = RequestStatus.Fail;

                using (var connection = ClientDatabase.Instance.Connection)
                {
                    // string.Format without arguments just returns the text. The limit 1 is enough
                    // because only whether a row exists matters.
                    var queryString = string.Format("SELECT * from Settings limit 1");

                    var storedSettings = connection.Query<Settings>(queryString);

                    if (storedSettings.Count() == 0)
                    {
                        connection.Insert(settings);
                        result = RequestStatus.OK;
                    }
                    else
                    {
                        // Update writes by the object's primary key and its changed-row count is
                        // not checked. So OK comes back even when the object's key matches no
                        // stored row.
                        connection.Update(settings);
                        result = RequestStatus.OK;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        public Settings GetOrNew()
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    var queryString = string.Format("SELECT * from Settings limit 1");

                    var storedSettings = connection.Query<Settings>(queryString);

                    if (storedSettings.Count > 0)
                    {
                        return storedSettings.FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                // An error returns null, while an empty table falls through to a fresh Settings,
                // so callers can tell the two apart.
                return null;
            }

            return new Settings();
        }
    }
}
