/*
 * Thin settings facade: every method builds a fresh SystemSettingsController or
 * ApplicationInfoController, makes one call, marks its Log finished and passes the result straight
 * back. System settings hold options such as the inactivity timeout and the email validation flag.
 * Application info holds the password refresh period, the key rotation period and the last
 * rotation time. No state is kept between calls, so each value reflects the stored record at call
 * time.
 */
using System;
using DataObjects.Model;
using Utils;

namespace EvviTia
{
    public class SettingsApi
    {
        /// <summary>
        /// The status comes straight from the controller's add-or-update, so the same call serves a
        /// first save and later changes.
        /// </summary>
        public DataControllers.RequestStatus AddOrUpdateManagerSettings(SystemSettings managerSettings)
        {
            var log = new Log("Add or update manager settings");
            var status = new DataControllers.SystemSettingsController().AddOrUpdate(managerSettings);
            log.Finished();
            return status;
        }

        /// <summary>
        /// Returns null when no settings record is stored. SecurityApi.MasterKeyIsValid turns that
        /// null into false.
        /// </summary>
        public DataObjects.Model.SystemSettings GetManagerSettingsOrNull()
        {
            var log = new Log("Get manager settings or null");
            var settings = new DataControllers.SystemSettingsController().GetOrNull();
            log.Finished();
            return settings;
        }

        public int GetInactivityTimeout()
        {
            var log = new Log("Get inactivity timeout");
            var timeOut = new DataControllers.SystemSettingsController().GetInactivityTimeout();
            log.Finished();
            return timeOut;
        }

        public bool UsersShouldValidateEmailAddress()
        {
            var log = new Log("Users should validate their emails address");
            var should = new DataControllers.SystemSettingsController().UsersShouldValidateEmailAddress();
            log.Finished();
            return should;
        }

        public DataControllers.RequestStatus UpdateApplicationInformation(ApplicationInfo applicationInfo)
        {
            var log = new Log("Update application information");
            var status = new DataControllers.ApplicationInfoController().Update(applicationInfo);
            log.Finished();
            return status;
        }

        public DataControllers.RequestStatus AddApplicationInformation(ApplicationInfo application)
        {
            var log = new Log("Add application information");
            var updated = new DataControllers.ApplicationInfoController().Add(application);
            log.Finished();
            return updated;
        }

        public DataControllers.RequestStatus SetDaysBeforeUsersMustRefreshPasswords(int days)
        {
            var log = new Log("Set days before users should change their password");
            var setting = new DataControllers.ApplicationInfoController().SetDaysBeforeUsersMustRefreshPasswords(days);
            log.Finished();
            return setting;
        }

        /// <summary>
        /// Reads the field from the full application info record returned by Get, rather than
        /// through a dedicated query.
        /// </summary>
        public int GetDaysBeforeRotationRequest()
        {
            var log = new Log("Get days before rotation request");
            var days = new DataControllers.ApplicationInfoController().Get().DaysBeforeRotationRequest;
            log.Finished();
            return days;
        }

        public DataControllers.RequestStatus SetDaysBeforeRotationRequest(int days)
        {
            var log = new Log("Set days before rotation request");
            var retVal = new DataControllers.ApplicationInfoController().SetDaysBeforeRotationRequest(days);
            log.Finished();
            return retVal;
        }

        /// <summary>
        /// The controller fills daysSinceLastRotate alongside the yes/no answer, so callers get
        /// both values from one query.
        /// </summary>
        public bool ShouldAskUserToRotateKeys(out int daysSinceLastRotate)
        {
            var log = new Log($"Should rotate keys?");
            var shouldyes = new DataControllers.ApplicationInfoController().ShouldAskUserToRotateKeys(out daysSinceLastRotate);
            log.Finished();
            return shouldyes;
        }

        public long GetLastRotationDate()
        {
            var log = new Log($"Get last rotation date");
            var date = new DataControllers.ApplicationInfoController().GetLastRotationDate();
            log.Finished();
            return date;
        }

        /// <summary>
        /// The log text uses the local date at call time; the stored value is whatever the
        /// controller writes.
        /// </summary>
        public void SetlastRotationDate()
        {
            var log = new Log($"Setting last key rotation date {DateTime.Now.ToLongDateString()}");
            new DataControllers.ApplicationInfoController().SetlastRotationDate();
            log.Finished();
        }
    }
}
