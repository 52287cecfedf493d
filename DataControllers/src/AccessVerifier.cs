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
        /// Reads the application info and writes it back unchanged; only a SQLiteException, such as
        /// a read-only or locked file, yields false, and other exceptions propagate.
        /// </summary>
        public bool HasSufficientAccess()
        {
            try
            {
                ApplicationInfoController applicationInfoController = new ApplicationInfoController();
                DataObjects.Model.ApplicationInfo applicationInfo = applicationInfoController.Get();
                applicationInfoController.Update(applicationInfo);
                return true;
            }
            catch (SQLiteException)
            {
                return false;
            }
        }
    }
}
