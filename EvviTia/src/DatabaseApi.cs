/*
 * Exposes the shared ServerDatabase singleton and AccessVerifier to callers, with each operation
 * wrapped in a Log entry. Creation reports any failure as AccessDenied. Deletion runs only when
 * UserApi counts no users, and an upgrade runs only when the database reports that it needs one.
 */
using DalmeTro;
using System.ServiceModel;
using System.IO;
using DataControllers;
using DataObjects.Model;
using DataObjects;
using Utils;

namespace EvviTia
{
    public class DatabaseApi
    {

        public bool ServerDatabaseExists()
        {
            Log log = new Log("Databse exists");
            bool result = ServerDatabase.Instance.Exists;
            log.Finished();
            return result;
        }

        public RequestStatus CreateServerDatabase()
        {
            Log log = new Log("Create database");

            bool result = ServerDatabase.Instance.Create(true);
            log.Finished();

            // Create returns only a bool, so every failure, whatever its cause, is reported as
            // AccessDenied.
            if (result==false)
                return RequestStatus.AccessDenied;

            return RequestStatus.OK;
        }

        public void DeleteServerDatabase()
        {
            Log log = new Log("Delete database");

            UserApi userApi = new UserApi();
            // Deletion happens only when the count comes back zero. Otherwise the method returns
            // without any signal, so a caller can't tell whether the database was removed.
            if (userApi.GetNumberofUsers(true)==0)
            {
                ServerDatabase.Instance.Delete();
            }

            log.Finished();
        }


        public void UpdateDatabaseIfRequired()
        {
            Log log = new Log("Checking database version, will update if required");
            // The version check comes first, so a database that is already current is left
            // untouched.
            if (ServerDatabase.Instance.ShouldUpgradeDatabase())
            {
                ServerDatabase.Instance.UpgradeDatabase();
            }
        }

        public bool HasSufficientDatabaseAccessAccess()
        {
            Log log = new Log("Has sufficient db access");

            AccessVerifier verifier = new AccessVerifier();
            bool result = verifier.HasSufficientAccess();
            log.Finished();
            
            return result;
        }
    }
}
