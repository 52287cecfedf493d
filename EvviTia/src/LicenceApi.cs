/*
 * Server licensing entry points. Entitlement calls go straight to a new LicenceController. Claim,
 * product-code, deactivation, upgrade and activation calls each use a new LicenceManager. The
 * manager-based reads call RefreshLicence first, so the local cache holds the remote licence data
 * before it is read. TurboActivateException failures are turned into the matching RequestStatus by
 * TurboActivateExceptionToRequestStatus, so callers get a status value instead of that exception.
 */
using System.Security.Cryptography;
using DataControllers;
using DataObjects;
using DataObjects.Model;
using Licencing;
using Utils;

namespace EvviTia
{
    public class LicenceApi
    {
        /// <summary>
        /// Each entitlement method builds a new LicenceController for the call and returns its
        /// result unchanged.
        /// </summary>
        public RequestStatus AddEntitlement(Entitlement entitlement)
        {
            new Log("AddEntitlement");
            return new LicenceController().AddEntitlement(entitlement);
        }

        public int GetUserEntitlement()
        {
            new Log("Get user entitlement");
            return new LicenceController().GetUserEntitlement();
        }

        public int GetServerEntitlement()
        {
            new Log("Get server entitlement");
            return new LicenceController().GetServerEntitlement();
        }

        public RequestStatus UpdateEntitlement(Entitlement entitlement)
        {
            new Log("Update entitlements");
            return new LicenceController().UpdateEntitlement(entitlement);
        }
        
        /// <summary>
        /// claim stays null on every failure path and is set only after both RefreshLicence and
        /// LoadClaims succeed. A TurboActivate error maps to its specific status; any other
        /// exception gives Fail without being logged.
        /// </summary>
        public RequestStatus GetLicenceClaim(out Claim claim)
        {
            claim = null;
            try
            {
                var licenceManager = new LicenceManager();
                /* Update local cache file with remote licence data */
                licenceManager.RefreshLicence();
                claim = licenceManager.LoadClaims();
                return RequestStatus.OK;
            }
            catch (TurboActivateException e)
            {
                Utils.Logger.Instance.Log(e);
                return TurboActivateExceptionToRequestStatus(e);
            }
            catch
            {
                return RequestStatus.Fail;
            }
        }
        
        /// <summary>
        /// Deactivate the current product.
        /// </summary>
        public RequestStatus DeactivateServerLicence(User user)
        {
            // The administrator check reads the user again from the store by Id, so the role comes
            // from the stored record, not from the passed-in User. An unknown Id or a
            // non-administrator gives AccessDenied without touching the licence.
            try
            {
                new Log("Deactivate server licence");
                /* Does this user have admin role? */
                UserApi api = new UserApi();
                User adminUser = api.GetUserOrNull(user.Id);
                if (adminUser != null && adminUser.IsAdministrator())
                {
                    var licenceManager = new LicenceManager();
                    // Refreshed before deactivating, as in the other licence calls, so the local
                    // cache holds the current remote data.
                    licenceManager.RefreshLicence();
                    licenceManager.Deactivate(true );
                    return RequestStatus.OK;
                }

                return RequestStatus.AccessDenied;
            }
            catch (TurboActivateException e)
            {
                Utils.Logger.Instance.Log(e);
                return TurboActivateExceptionToRequestStatus(e);
            }
            
        }

        /// <summary>
        /// Gets the product code for currently installed server.
        /// </summary>
        public RequestStatus GetLicenceProductCode(ref string productCode)
        {
            // Cleared first, so a failed call leaves an empty string in the caller's variable.
            productCode = string.Empty;
            try
            {
                new Log("Get product code");
                var licenceManager = new LicenceManager();
                /* Update local cache file with remote licence data */
                licenceManager.RefreshLicence();
                productCode = licenceManager.GetProductCode();
                return RequestStatus.OK;
            }
            catch (TurboActivateException e)
            {
                // Unlike the other handlers this one does not log; exceptions other than
                // TurboActivateException are not caught here and reach the caller.
                return TurboActivateExceptionToRequestStatus(e);
            }
        }

        /// <summary>
        /// Upgrade current server usage by applying new product code.
        /// </summary>
        public RequestStatus UpgradeServer(string productCode, out string failureReason)
        {
            new Log("Upgrade server licence");
            failureReason = string.Empty;
            try
            {
                // A false result gives Fail, with failureReason as UpdateProductKey wrote it. A
                // TurboActivate exception replaces failureReason with the exception message.
                if (new LicenceManager().UpdateProductKey(productCode, out failureReason) == false)
                {
                    return RequestStatus.Fail;
                }
            }
            catch (TurboActivateException e)
            {
                Utils.Logger.Instance.Log(e);
                failureReason = e.Message;
                return TurboActivateExceptionToRequestStatus(e);
            }

            {
                return RequestStatus.OK;
            }
        }

        /// <summary>
        /// Activates this server, with product code (user purchased product)
        /// </summary>
        /// <param name="productCode">Product code for distributed product</param>
        /// <param name="failureReason">Failure reason</param>
        public RequestStatus ActivateServer(string productCode, out string failureReason)
        {
            new Log("Activate server");
            failureReason = string.Empty;
            RequestStatus result = RequestStatus.Fail;
            // Only a true result from Activate gives OK. failureReason holds whatever Activate
            // wrote, and this method catches no exception.
            if (new LicenceManager().Activate(productCode, out failureReason) == true)
            {
                result = RequestStatus.OK;
            }

            return result;
        }

        /// <summary>
        /// Maps each TurboActivate exception type to the RequestStatus of the same name with a
        /// Lime_ prefix; for example, an InternetException becomes Lime_InternetException. The
        /// types are tested in order and the first match wins; because "is" also matches
        /// subclasses, a type listed earlier takes precedence over a base type listed later.
        /// </summary>
        private RequestStatus TurboActivateExceptionToRequestStatus(TurboActivateException ex)
        {
            RequestStatus status = RequestStatus.OK;
             
            if (ex is PkeyMaxUsedException) { status = RequestStatus.Lime_PkeyMaxUsedException; }
            else if (ex is InternetException) { status = RequestStatus.Lime_InternetException; }
            else if (ex is InvalidProductKeyException) { status = RequestStatus.Lime_InvalidProductKeyException; }
            else if (ex is NotActivatedException) { status = RequestStatus.Lime_NotActivatedException; }
            else if (ex is ProductDetailsException) { status = RequestStatus.Lime_ProductDetailsException; }
            else if (ex is InvalidHandleException) { status = RequestStatus.Lime_InvalidHandleException; }
            else if (ex is TrialExtUsedException) { status = RequestStatus.Lime_TrialExtUsedException; }
            else if (ex is TrialExtExpiredException) { status = RequestStatus.Lime_TrialExtExpiredException; }
            else if (ex is DateTimeException) { status = RequestStatus.Lime_DateTimeException; }
            else if (ex is PermissionException) { status = RequestStatus.Lime_PermissionException; }
            else if (ex is InvalidFlagsException) { status = RequestStatus.Lime_InvalidFlagsException; }
            else if (ex is VirtualMachineException) { status = RequestStatus.Lime_VirtualMachineException; }
            else if (ex is ExtraDataTooLongException) { status = RequestStatus.Lime_ExtraDataTooLongException; }
            else if (ex is InvalidArgsException) { status = RequestStatus.Lime_InvalidArgsException; }
            else if (ex is TurboFloatKeyException) { status = RequestStatus.Lime_TurboFloatKeyException; }
            else if (ex is NoMoreDeactivationsException) { status = RequestStatus.Lime_NoMoreDeactivationsException; }
            else if (ex is EnableNetworkAdaptersException) { status = RequestStatus.Lime_EnableNetworkAdaptersException; }
            else if (ex is AlreadyActivatedException) { status = RequestStatus.Lime_AlreadyActivatedException; }
            else if (ex is AlreadyVerifiedTrialException) { status = RequestStatus.Lime_AlreadyVerifiedTrialException; }
            else if (ex is TrialExpiredException) { status = RequestStatus.Lime_TrialExpiredException; }
            else if (ex is NoMoreTrialsAllowedException) { status = RequestStatus.Lime_NoMoreTrialsAllowedException; }
            else if (ex is MustSpecifyTrialTypeException) { status = RequestStatus.Lime_MustSpecifyTrialTypeException; }
            else if (ex is MustUseTrialException) { status = RequestStatus.Lime_MustUseTrialException; }
            
            return status;
        }
    }
}
