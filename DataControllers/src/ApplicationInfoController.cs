/*
 * Stores and edits one application-wide settings row in the server database: key-rotation and
 * backup timestamps, rotation and password-expiry periods, and a server status. Add inserts the
 * row only while the table is empty, and Get reads the first row. Most setters follow a Get,
 * change one field, Update sequence, and each call opens and disposes its own using block over
 * ServerDatabase.Instance.Connection. Timestamps are stored as UTC file times (100-nanosecond
 * ticks since 1601), and the getters return 0 when no row exists. Database exceptions are logged
 * and turned into DatabaseBusy, null or a default value, so callers see status values rather than
 * exceptions.
 */
using System;
using DataObjects;
using DataObjects.Model;
using SQLite.Net;
using Utils;

namespace DataControllers
{
    public class ApplicationInfoController
    {
        /// <summary>
        /// Creates the row only when the table is empty, so this path never makes a second row. A
        /// row already present yields AssetAlreadyExists, and the argument is not written.
        /// </summary>
        public RequestStatus Add(ApplicationInfo application)
        {
            var status = RequestStatus.OK;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    if (connection.Table<ApplicationInfo>().Count() == 0)
                    {
                        connection.Insert(application);
                    }
                    else
                    {
                        status = RequestStatus.AssetAlreadyExists;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                // Any exception, not only a locked database, is reported as DatabaseBusy after
                // logging.
                status = RequestStatus.DatabaseBusy;
            }

            return status;
        }

        public RequestStatus Update(ApplicationInfo applicationInfo)
        {
            var status = RequestStatus.OK;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // SQLite.Net's Update writes by primary key and returns the number of rows
                    // changed. A result of 0, for example when no row carries this object's key,
                    // becomes Fail.
                    var alteredCount = connection.Update(applicationInfo);
                    if (alteredCount != 1)
                    {
                        status = RequestStatus.Fail;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                status = RequestStatus.DatabaseBusy;
            }

            return status;
        }

        /// <summary>
        /// Returns the first row, or null when the query throws. An empty table makes First()
        /// throw, so a missing row and a database error both come back as null after logging.
        /// </summary>
        public ApplicationInfo Get()
        {
            ApplicationInfo applicationInfo = null;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    applicationInfo = connection.Table<ApplicationInfo>().First();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
            }

            return applicationInfo;
        }

        public ApplicationInfo.ServerStatus GetServerStatus()
        {
            // An empty table makes First() throw and lands in the catch. So a missing row yields
            // DatabaseBusy, not OK.
            var serverStatus = ApplicationInfo.ServerStatus.OK;

            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    serverStatus = connection.Table<ApplicationInfo>().First()?.Status ??
                                   ApplicationInfo.ServerStatus.OK;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                serverStatus = ApplicationInfo.ServerStatus.DatabaseBusy;
            }

            return serverStatus;
        }

        public RequestStatus SetServerStatus(ApplicationInfo.ServerStatus serverStatus)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // Reads the row directly and hands it to Update, which opens its own using
                    // block while this one is still open. Update's status is returned unchanged.
                    var applicationInfo = connection.Table<ApplicationInfo>().First();
                    if (applicationInfo != null)
                    {
                        applicationInfo.Status = serverStatus;
                        return Update(applicationInfo);
                    }
                }

                return RequestStatus.Fail;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        /// <summary>
        /// Stamps the current time as a UTC file time; ToFileTimeUtc converts the local
        /// DateTime.Now to UTC first. Nothing happens without a row, and Update's status is not
        /// returned.
        /// </summary>
        public void SetlastRotationDate()
        {
            var app = Get();
            if (app == null)
                return;
            app.LastKeyRotationDate = DateTime.Now.ToFileTimeUtc();
            Update(app);
        }

        /// <summary>
        /// Returns the raw file-time value. A result of 0 means either no row or a row never
        /// stamped, and DateTime.FromFileTimeUtc would read that 0 as the start of 1601.
        /// </summary>
        public long GetLastRotationDate()
        {
            var app = Get();
            if (app != null)
                return app.LastKeyRotationDate;
            return 0;
        }

        /// <summary>
        /// Stores the value as given, and ShouldAskUserToRotateKeys treats -1 as switching the
        /// reminder off. Returns Fail when no row exists, otherwise Update's status.
        /// </summary>
        public RequestStatus SetDaysBeforeRotationRequest(int days)
        {
            var app = Get();

            if (app != null)
            {
                app.DaysBeforeRotationRequest = days;
                return Update(app);
            }

            return RequestStatus.Fail;
        }

        /// <summary>
        /// Stores the password-expiry period read by UserController.PasswordHasExpired, where -1
        /// means passwords never expire. Returns Fail when no row exists.
        /// </summary>
        public RequestStatus SetDaysBeforeUsersMustRefreshPasswords(int days)
        {
            var app = Get();

            if (app != null)
            {
                app.DaysBeforeUsersMustRefreshPassword = days;
                return Update(app);
            }

            return RequestStatus.Fail;
        }

        /// <summary>
        /// Reports whether the whole days since the last rotation reach DaysBeforeRotationRequest,
        /// and writes that count to daysSinceLastRotate. With no row or a -1 period it returns
        /// false and leaves the count at 0.
        /// </summary>
        public bool ShouldAskUserToRotateKeys(out int daysSinceLastRotate)
        {
            var shouldRotate = false;
            daysSinceLastRotate = 0;
            var app = Get();

            if (app != null)
            {
                //look over cases where number of days wasn't sent to server...old version.
                if (app.DaysBeforeRotationRequest == -1)
                {
                    return false;
                }

                // Example: a period of 90 and a rotation 95 days ago give span.Days 95, and 95 >=
                // 90 returns true. A LastKeyRotationDate of 0 decodes to 1601, so a never-stamped
                // row asks for rotation straight away.
                var lastRotationDate = DateTime.FromFileTimeUtc(app.LastKeyRotationDate);
                var span = DateTime.Now - lastRotationDate;
                daysSinceLastRotate = span.Days;
                if (span.Days >= app.DaysBeforeRotationRequest)
                {
                    shouldRotate = true;
                }
            }

            return shouldRotate;
        }

        /// <summary>
        /// Stamps LastKeyBackupDate, the value ShouldRemindUserToBackupKeys measures from. It has
        /// the same no-row and unreturned-status behaviour as SetlastRotationDate.
        /// </summary>
        public void SetlastEncryptionKeyBackupDate()
        {
            var app = Get();
            if (app == null)
                return;
            app.LastKeyBackupDate = DateTime.Now.ToFileTimeUtc();
            Update(app);
        }

        public long GetlastEncryptionKeyBackupDate()
        {
            var app = Get();
            if (app != null)
                return app.LastKeyBackupDate;
            return 0;
        }

        /// <summary>
        /// Same pattern for LastServerBackupBackupDate; its getter below returns 0 when no row
        /// exists.
        /// </summary>
        public void SetlastServerBackupBackupDate()
        {
            var app = Get();
            if (app == null)
                return;
            app.LastServerBackupBackupDate = DateTime.Now.ToFileTimeUtc();
            Update(app);
        }

        public long GetlastServerBackupBackupDate()
        {
            var app = Get();
            if (app != null)
                return app.LastServerBackupBackupDate;
            return 0;
        }

        /// <summary>
        /// Same pattern for LastRepoValidationDate, with the same 0-when-no-row getter below.
        /// </summary>
        public void SetlastRepoValidationDate()
        {
            var app = Get();
            if (app == null)
                return;
            app.LastRepoValidationDate = DateTime.Now.ToFileTimeUtc();
            Update(app);
        }

        public long GetlastRepoValidationDate()
        {
            var app = Get();
            if (app != null)
                return app.LastRepoValidationDate;
            return 0;
        }

        /// <summary>
        /// Reminds only on whole-day multiples of 30 since the last key backup. Days 30, 60 and 90
        /// return true, while day 0 and day 45 return false, so the reminder fires only on those
        /// exact days. With no row the count is -1 and the result is false.
        /// </summary>
        public bool ShouldRemindUserToBackupKeys(out int daysSinceLastBackup)
        {
            var shouldRemindUser = false;

            var app = Get();

            if (app != null)
            {
                var lastBackupDate = DateTime.FromFileTimeUtc(app.LastKeyBackupDate);
                var span = DateTime.Now - lastBackupDate;
                daysSinceLastBackup = span.Days;
                if (span.Days != 0 && span.Days%30 == 0)
                {
                    shouldRemindUser = true;
                }
            }
            else
            {
                daysSinceLastBackup = -1;
                return false;
            }


            return shouldRemindUser;
        }
    }
}
