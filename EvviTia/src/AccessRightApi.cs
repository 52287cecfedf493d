/*
 * Wraps AccessController in a service-facing API. Updates and additions each wrap one controller
 * call in a Log entry and pass its RequestStatus straight back. GetAccessForUser first resolves
 * the username to a User, then reads that user's AccessRight, which ProjectFolderApi uses to
 * decide what a caller may do.
 */
using DalmeTro;
using System.ServiceModel;
using DataControllers;
using DataObjects.Model;
using Utils;

namespace EvviTia
{
    public class AccessRightApi
    {
        public RequestStatus UpdateAccessRight(AccessRight accessRight, string username)
        {
            RequestStatus result = RequestStatus.OK;

            Log log = new Log("Update access right");

            AccessController controller = new AccessController();
            result = controller.UpdateAccessRight(accessRight, username);

            log.Finished();

            return result;
        }


        #region User Access Right
        /// <summary>
        /// Returns null when no user has this username, otherwise whatever AccessRight the
        /// controller's out parameter holds. ProjectFolderApi treats a null result as AccessDenied.
        /// </summary>
        public AccessRight GetAccessForUser(string username)
        {
            UserController userController = new UserController();
            User user = userController.GetUserWithUsernameOrNull(username);
            if (user == null)
                return null;

            AccessRight rights = null;
            AccessController controller = new AccessController();
            controller.Get(user.Id, out rights);
            return rights;
        }

        public RequestStatus AddUserAccessRight(AccessRight accessRight, string username)
        {
            RequestStatus result = RequestStatus.OK;

            Log log = new Log("Add user access right");

            AccessController controller = new AccessController();
            result = controller.AddAccessRight(accessRight, username);

            log.Finished();

            return result;
        }
        #endregion
    }
}
