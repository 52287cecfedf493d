using Utils;
using DataObjects;
using Database;
using SQLite.Net;

namespace DataControllers
{
    /// <summary>
    /// Probes whether the client database can be written to.
    /// </summary>
    public class AccessVerifier
    {
        public AccessVerifier()
        {
        }

        /// <summary>
        /// Reads the application info and writes it back unchanged; a write that fails, such as on
        /// a read-only or locked file, yields false.
        /// </summary>
        public bool HasSufficientAccess()
        {
            try
            {
                ApplicationInfoController applicationInfoController = new ApplicationInfoController();
                DataObjects.Model.ApplicationInfo applicationInfo = applicationInfoController.Get();
                return applicationInfoController.Update(applicationInfo) == RequestStatus.OK;
            }
            catch (SQLiteException)
            {
                return false;
            }
        }
    }
}
