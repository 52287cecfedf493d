/*
 * Inserts an Issue into the client database through a static Add that returns Fail on any
 * exception without logging, and OK otherwise, without checking the insert count.
 */
using DataObjects;
using DataObjects.Model;
using Database;

namespace DataControllers
{
    public class IssueController
    {
        #region issue controller
        public static RequestStatus Add(Issue issue)
        {
            try
            {
                using (var connection = ClientDatabase.Instance.Connection)
                {
                    connection.Insert(issue);
                }
            }
            catch
            {
                return RequestStatus.Fail;
            }

            return RequestStatus.OK;
        }

        #endregion
    }
}
