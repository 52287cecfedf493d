/*
 * Lists the outcomes a request can end with: OK first, then general failures, asset and folder
 * conditions, login and account states, server and connection faults, file transfer and encryption
 * errors, version mismatches, a Lime_ group and signed token errors. No member has an explicit
 * value, so each number follows from its position, and adding a member anywhere but the end shifts
 * every later value.
 */
namespace DataControllers
{
    public enum RequestStatus
    {
        /// <summary>
        /// OK is zero, so an unset RequestStatus reads as success.
        /// </summary>
        OK,
        Fail,
        Canceled,
        AssetAlreadyExists,
        AssetIsLocked,
        AssetIsNotReady,
        DBObjectSecureFail,
        AccessDenied,
        LicenceException,
        AssetDoesNotExist,
        AssetMarkedAsDeleted,
        AlreadyLoggedIn,
        UsersAreLoggedIn,
        PasswordRefresh,
        ResetPassword,
        ValidateEmailRequired,
        CouldNotSendEmail,
        CouldNotRemoveFolder,
        CouldNoteRemoveFile,
        CouldNotMoveFolderChildrenLockedForEditing,
        ServerIsFaulted,
        EndpointNotFoundException,
        ServerRequestTimedOut,
        UsersLoggedIntoTheSystem,
        RepositoryFolderDoesNotExist,
        AssessToRepositoryFolderIsDenied,
        RepositoryFolderError,
        CouldNotDownloadFile,
        CouldNotUploadFile,
        CouldNotDecryptFile,
        CouldNotEncryptFile,
        ServerBusyRotatingKeys,
        DatabaseBusy,
        ServerVersionIsHigher,
        ServerVersionIsLower,
        AccountDeactivated,
        /// <summary>
        /// Each Lime_ member is named after an exception kind and gives it a status value of its
        /// own.
        /// </summary>
        Lime_PkeyMaxUsedException,
        Lime_InternetException,
        Lime_InvalidProductKeyException,
        Lime_NotActivatedException,
        Lime_ProductDetailsException,
        Lime_InvalidHandleException,
        Lime_TrialExtUsedException,
        Lime_TrialExtExpiredException,
        Lime_DateTimeException,
        Lime_PermissionException,
        Lime_InvalidFlagsException,
        Lime_VirtualMachineException,
        Lime_ExtraDataTooLongException,
        Lime_InvalidArgsException,
        Lime_TurboFloatKeyException,
        Lime_NoMoreDeactivationsException,
        Lime_EnableNetworkAdaptersException,
        Lime_AlreadyActivatedException,
        Lime_AlreadyVerifiedTrialException,
        Lime_TrialExpiredException,
        Lime_NoMoreTrialsAllowedException,
        Lime_MustSpecifyTrialTypeException,
        Lime_MustUseTrialException,
        /// <summary>
        /// Failures of the signed licence token check, each shown with its own error code.
        /// </summary>
        ErrorDataNotRecognised,
        ErrorInvalidTokenSignature,
        ErrorPublicTokenKeyMissing,
        ErrorPublicTokenMismatch,
        ErrorSignatureMismatch,
        ErrorTokenIdMismatch,
        ErrorTokenMalformed,
        ErrorTokenTemplateMissing,
        ErrorTokenTemplateMismatch,
        ErrorTokenTemplateVersionMismatch,
        ErrorTokenWithheld,
        /// <summary>
        /// Last member, so values appended after it leave all existing numbers unchanged.
        /// </summary>
        ErrorTokenExpired,
    }
}
