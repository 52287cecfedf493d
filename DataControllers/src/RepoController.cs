/*
 * Keeps one Repo row in the server database. AddOrUpdate inserts when the table is empty and
 * otherwise updates by the object's primary key, returning OK without checking the changed-row
 * count. GetOrNull returns the first stored row or null. A null also follows a logged database
 * error, so callers cannot tell an empty table from a failure.
 */
using System;
using DataObjects;
using DataObjects.Model;
using System.Linq;

namespace DataControllers
{
    public class RepoController
    {
        public RequestStatus AddOrUpdate(Repo repo)
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var queryString = string.Format("SELECT * from Repo limit 1");

                    // With limit 1 the result holds at most one row, so this only tests whether
                    // the table is empty.
                    var storedRepos = connection.Query<Repo>(queryString);

                    if (storedRepos.Count() == 0)
                    {
                        connection.Insert(repo);
                        return RequestStatus.OK;
                    }

                    connection.Update(repo);
                    return RequestStatus.OK;
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        public Repo GetOrNull()
        {
            try
            {
                using (var connection = ServerDatabase.Instance.Connection)
                {
                    var queryString = string.Format("SELECT * from Repo limit 1");

                    var storedRepos = connection.Query<Repo>(queryString);

                    if (storedRepos.Count()>0)
                    {
                        return storedRepos.FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex);
            }

            return null;
        }
    }
}
