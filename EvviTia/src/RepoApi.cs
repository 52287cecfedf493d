/*
 * Looks up the stored repository record and returns its path, or logs access denied and returns
 * null when no repository is recorded.
 */
using System;
using DataObjects.Model;

namespace EvviTia
{
    public class RepoApi
    {
        public String GetRepoLocationRoot()
        {
            var log = new Log("Get repo root location");
            var repo = new DataControllers.RepoController().GetOrNull();
            log.Finished();
            if (repo != null)
            {
                return repo.Path;
            }
            log.AccessDenied();
            return null;
        }
    }
}
