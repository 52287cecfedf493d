/*
 * Builds the text for a licence RequestStatus and shows it in a modal warning box whose caption is
 * the Title resource. ShowError is the single entry point and keeps no state, so it can be called
 * from any place that holds a status, as ActivationWindow does when refreshing the licence claims
 * fails after a successful activation. The status texts are fixed English strings written in the
 * code, and only the caption comes from ResourceStringManager, so changing a message here does not
 * touch any resource file.
 */
using System.Windows;
using DataControllers;

namespace DorriNor.Licencing
{
    /// <summary>
    /// Maps licence and activation statuses to user-facing text and shows them in a warning message
    /// box.
    /// </summary>
    public class LicenceErrorMessage
    {
        /// <summary>
        /// Takes any RequestStatus value, including OK, and always ends by showing exactly one box;
        /// it returns nothing, so the caller cannot tell which text was used.
        /// </summary>
        public static void ShowError(RequestStatus requestStatus)
        {
            // Statuses with no case of their own keep their enum name as the message.
            string message = requestStatus.ToString();

            // Each case only assigns message and breaks, so the order of the cases does not
            // matter, and supporting a new status means adding one case that sets message.
            switch (requestStatus)
            {
                // Shown when the key has no activations left; the text sends the user either to
                // buy another server licence or to deactivate the older server first.
                case RequestStatus.Lime_PkeyMaxUsedException:
                    message =
                        "You have reached the maximum number of servers that can be activated with your activation key.\n\nThe activation key you have entered is already in use by another DorriNor server.If you are adding a new server, you must purchase an additional server license by clicking the Buy now button.\n\nIf you are moving your licence to this server, you must Deactivate the older server first (You can deactivate a server by choosing Help | Deactivate Server).";
                    break;

                // Connection failures to the licence server get their own text, which carries no
                // error code, unlike the generic text used further down.
                case RequestStatus.Lime_InternetException:
                    message =
                        "Could not connect to the DorriNor license server. Please make sure you have an internet connection and have the appropriate privileges and try again";
                    break;

                // The invalid key text is fixed and does not include the key that was entered.
                case RequestStatus.Lime_InvalidProductKeyException:
                  message = "The activation could you have entered is not valid.";
                    break;

                // Reported when the server is not activated yet; the text asks for a valid
                // activation code and another attempt.
                case RequestStatus.Lime_NotActivatedException:
                    message =
                        "DorriNor is currently not activated. Please activate DorriNor with a valid activation code and try again. ";
                    break;

                case RequestStatus.Lime_ProductDetailsException:
                    message = "Could not locate your product license data file. Please contact your system administrator. ";
                    break;

                case RequestStatus.LicenceException:

                    // This and the token and signature error cases below share one generic text
                    // and differ only in the error code, which is the enum name.
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);

                    break;

                case RequestStatus.Lime_TrialExpiredException:
                    message =
                        "Your DorriNor trial has now expired. To continue using DorriNor you must purchase a valid activation code.";
                    break;

                case RequestStatus.Lime_TrialExtExpiredException:
                    // An expired trial extension shows the same text as an expired trial.
                    message = "Your DorriNor trial has now expired. To continue using DorriNor you must purchase a valid activation code.";
                    break;

                // Clock problems get their own text, which asks for the date and time to be
                // corrected and the computer restarted before activating again.
                case RequestStatus.Lime_DateTimeException:
                    message =
                        "Dorrinor license error. Your system date and time settings are incorrect. Fix your date and time settings, restart your computer, and try to activate again.";
                    break;

                // Access denied has its own text without an error code, unlike the generic text
                // shared by the cases after it.
                case RequestStatus.AccessDenied:
                    message = "Access denied. Please make sure your DorriNor server is running and you have the appropriate privileges then try again.";
                    break;

                // Worked example: for ErrorDataNotRecognised the {0} placeholder is filled with
                // the enum name, so the text ends with Error code: ErrorDataNotRecognised followed
                // by a trailing space.
                case RequestStatus.ErrorDataNotRecognised:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorInvalidTokenSignature:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorPublicTokenKeyMissing:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorPublicTokenMismatch:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorSignatureMismatch:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorTokenIdMismatch:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorTokenMalformed:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorTokenTemplateMissing:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorTokenTemplateMismatch:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorTokenTemplateVersionMismatch:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                case RequestStatus.ErrorTokenWithheld:
                   message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                // Fail is also routed to the generic text, so its box ends with Error code: Fail
                // rather than the bare word Fail that the default path would give.
                case RequestStatus.Fail:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                // Token expiry uses the generic text as well, not the trial expired text above,
                // even though both are about expiry.
                case RequestStatus.ErrorTokenExpired:
                    message =
                        string.Format("An unexpected error occurred whilst checking your license. Please make sure your DorriNor server is running and you have the appropriate privileges then try again. Error code: {0} ", requestStatus);
                    break;

                // For example, passing OK here shows a box whose whole text is OK, because nothing
                // in the switch overwrites the starting value.
                default:
                    break;

            }

            // MessageBox.Show blocks until the user closes the box, so a caller such as
            // ActivationWindow waits here; only an OK button is offered and the result is ignored.
            MessageBox.Show(
                message,
                ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
