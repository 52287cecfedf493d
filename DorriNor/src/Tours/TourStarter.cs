/*
 * Builds and starts guided feature tours with the ThinkSharp.FeatureTouring library for three
 * areas of the application: file management, user management and administration. Each start method
 * reads its step titles and texts from the shared resource manager, builds a Tour whose steps are
 * keyed by UI element IDs, starts it, and can then move past the opening step through the
 * library's global navigator. The class keeps no state of its own, and the running tour is held by
 * the library, so the optional skip only works after Start has been called. Steps have no Next
 * button unless they set ShowNextButton to true.
 */
using System.Text;
using ThinkSharp.FeatureTouring;
using ThinkSharp.FeatureTouring.Models;
using ThinkSharp.FeatureTouring.Navigation;

namespace DorriNor.Tours
{
    /// <summary>
    /// Static entry points only: nothing is cached between calls, so each call builds a new Tour
    /// and repeats every resource lookup.
    /// </summary>
    public static class TourStarter
    {
        /// <summary>
        /// Selects one of the tours, with None as the choice for no tour.
        /// </summary>
        public enum TourType
        {
            /// <summary>
            /// As the first member, None has the value 0 and is therefore the default of any
            /// TourType field or variable that is never assigned.
            /// </summary>
            None,
            Files,
            Users,
            Admin
        }

        /// <summary>
        /// Starts the 23-step file management tour, which moves through folder creation, adding,
        /// editing, opening, reporting, downloading, sending and deleting files. When skipFirstStep
        /// is true the opening info step is skipped, so the tour begins on the projectTree step.
        /// </summary>
        public static void StartDialogTour(bool skipFirstStep = false)
        {
            // Texts are fetched by key once, while the steps are built, so a tour shows the
            // strings that were current when it started and does not follow later changes.
            var resources = ResourceStringManager.Instance.ResourceManager;

            // The first Step argument is the ID of the element the step attaches to.
            // CentreTourInfoWidget is used three times: as the intro, as the reports intro and as
            // the closing step. With ShowNextButtonDefault false, steps without ShowNextButton =
            // true show no Next button and stay open until the tour is moved on some other way.
            // The two column steps and the projectListView step set Tag to a Placement value.
            var tour = new Tour
            {
                Name = "File management Tour",
                ShowNextButtonDefault = false,
                Steps = new[]
                {
                    new Step("CentreTourInfoWidget",
                        resources.GetString("TourFilesAddFilesStart"),
                        resources.GetString("TourManageDorriNorStep1")),
                    new Step("projectTree", resources.GetString("TourWelcomeTitle"),
                        resources.GetString("TourFileStep1")),
                    new Step("addProjectFolderButton", resources.GetString("TourFileStepCreateFoldersTitle"), resources.GetString("TourFileStep20")),
                    new Step("folderNameEdit", resources.GetString("TourFileStepCreateFoldersTitle"), resources.GetString("TourFileStep21")){ShowNextButton = true},
                    new Step("userAccessListView", resources.GetString("TourFileStepCreateFoldersTitle"), resources.GetString("TourFileStep22")){ShowNextButton = true},
                    new Step("TourPlaceHolderBottomRight", resources.GetString("TourFileStepCreateFoldersTitle"), resources.GetString("TourFileStep23")),
                    new Step("AddFilesButton", resources.GetString("TourFilesAddFilesTitle"),
                        resources.GetString("TourFileStep2")),
                    new Step("projectListView", resources.GetString("TourFilesAddFilesTitle"),
                        resources.GetString("TourFileStep3")){ShowNextButton = true, Tag = Placement.Right},
                    new Step("EditButton", resources.GetString("TourFilesEditFilesTitle"),
                        resources.GetString("TourFileStep4")){ShowNextButton = true},
                    new Step("projectListViewStatusCol", resources.GetString("TourFilesEditFilesTitle"),
                        resources.GetString("TourFileStep5")){ShowNextButton = true, Tag = Placement.Bottom},
                    new Step("projectListViewUserCol", resources.GetString("TourFilesEditFilesTitle"),
                        resources.GetString("TourFileStep6")){ShowNextButton = true, Tag = Placement.Bottom},
                    new Step("ShowOpenFileWindowButton", resources.GetString("TourFilesEditFilesTitle"),
                        resources.GetString("TourFileStep7")),
                    new Step("CentreTourWidget", resources.GetString("TourFilesEditFilesTitle"),
                        resources.GetString("TourFileStep8")),
                    new Step("OpenButton", resources.GetString("TourFilesEditFilesTitle"),
                        resources.GetString("TourFileStep9")){ShowNextButton = true},
                    new Step("CentreTourInfoWidget", resources.GetString("TourFileReportsTitle"),
                        resources.GetString("TourFileStep10")){ShowNextButton = true},
                    new Step("FileHistoryButton", resources.GetString("TourFileReportsTitle"),
                        resources.GetString("TourFileStep11")){ShowNextButton = true},
                    new Step("FileReportButton", resources.GetString("TourFileReportsTitle"),
                        resources.GetString("TourFileStep12")){ShowNextButton = true},
                    new Step("DownloadFileButton", resources.GetString("TourFileDownloadTitle"),
                        resources.GetString("TourFileStep13")){ShowNextButton = true},
                    new Step("SendToDeviceButton", resources.GetString("TourShawFiles"),
                        resources.GetString("TourFileStep14")){ShowNextButton = true},
                    new Step("RemoveFilesButton", resources.GetString("TourFileDeleteTitle"),
                        resources.GetString("TourFileStep15")),
                    new Step("ShowDeletedFilesButton", resources.GetString("TourFileDeleteTitle"),
                        resources.GetString("TourFileStep16")),
                    new Step("PurgeFileRecord", resources.GetString("TourFileDeleteTitle"),
                        resources.GetString("TourFileStep17")),
                    new Step("CentreTourInfoWidget", resources.GetString("TourFinished"),
                        resources.GetString("TourFileStep18"))
                }

            };

            // Start must run before the navigator call below, because the navigator acts on the
            // tour that is currently running.
            tour.Start();

            // IfCurrentStepEquals checks only the step ID, not its position. Right after Start the
            // current step is the first one, CentreTourInfoWidget, so GoNext moves to projectTree.
            // If the current ID were different, nothing would happen.
            if (skipFirstStep)
            {
                FeatureTour.GetNavigator()
                    .IfCurrentStepEquals("CentreTourInfoWidget")
                    .GoNext();
            }


        }

        /// <summary>
        /// Starts the 18-step user management tour. Steps 1 to 10 walk through the new-user form
        /// and end on the invite button. Steps 11 to 17 cover the actions in the user list, and a
        /// closing info step follows. skipFirstStep works as in the file tour.
        /// </summary>
        public static void StartManageUsersTour(bool skipFirstStep = false)
        {
            var resources = ResourceStringManager.Instance.ResourceManager;
            // A single title is fetched once and shown on every step of this tour.
            string title = resources.GetString("TourManagerUsersTitle");

            // Besides the two info steps, only NewUserButton and InviteUserButton lack a Next
            // button, so the tour stays on them until it is moved on some other way. All other
            // steps can be advanced with Next.
            var tour = new Tour
            {
                Name = "Manage your team",
                ShowNextButtonDefault = false,
                Steps = new[]
                {
                    new Step("CentreTourInfoWidget", title, resources.GetString("TourManagerUsersStep1")),
                    new Step("NewUserButton", title, resources.GetString("TourManagerUsersStep2")),
                    new Step("userRoleCombo", title, resources.GetString("TourManagerUsersStep3")){ShowNextButton = true},
                    new Step("UserAccessPanel", title, resources.GetString("TourManagerUsersStep4")){ShowNextButton = true},
                    new Step("userNameEdit", title, resources.GetString("TourManagerUsersStep5")){ShowNextButton = true},
                    new Step("emailAddress", title, resources.GetString("TourManagerUsersStep6")){ShowNextButton = true},
                    new Step("passwordEdit", title, resources.GetString("TourManagerUsersStep7")){ShowNextButton = true},
                    new Step("autoSendEmailCheck", title, resources.GetString("TourManagerUsersStep8")){ShowNextButton = true},
                    new Step("projectTree", title, resources.GetString("TourManagerUsersStep9")){ShowNextButton = true},
                    new Step("InviteUserButton", title, resources.GetString("TourManagerUsersStep10")),

                    new Step("UserView", title, resources.GetString("TourManagerUsersStep11")){ShowNextButton = true},
                    new Step("EditUserButton", title, resources.GetString("TourManagerUsersStep12")){ShowNextButton = true},
                    new Step("DeleteUserButton", title, resources.GetString("TourManagerUsersStep13")){ShowNextButton = true},
                    new Step("BlockUserButton", title, resources.GetString("TourManagerUsersStep14")){ShowNextButton = true},
                    new Step("ForcePasswordChangeButton", title, resources.GetString("TourManagerUsersStep15")){ShowNextButton = true},
                    new Step("ResetPasswordButton", title, resources.GetString("TourManagerUsersStep16")){ShowNextButton = true},
                    new Step("UserAuditReportButton", title, resources.GetString("TourManagerUsersStep17")){ShowNextButton = true},

                    new Step("CentreTourInfoWidget", title, resources.GetString("TourManagerUsersStep18")),

                }

            };

            // Start has to come first so that the navigator call below has a running tour to act
            // on.
            tour.Start();

            // Right after Start the current step is the opening CentreTourInfoWidget, so GoNext
            // lands on NewUserButton. The closing step shares that ID, but the check only runs at
            // this point, when the tour has just started.
            if (skipFirstStep)
            {
                FeatureTour.GetNavigator()
                    .IfCurrentStepEquals("CentreTourInfoWidget")
                    .GoNext();
            }


        }

        /// <summary>
        /// Starts the 26-step admin tour. It covers master password rotation, key backup, the
        /// emergency key, database backup, repository cloning and manager settings, and ends on the
        /// centre info step. skipFirstStep works as in the other tours.
        /// </summary>
        public static void StartDorriNorAdminTour(bool skipFirstStep = false)
        {
            var resources = ResourceStringManager.Instance.ResourceManager;
            // The five titles are section headings that are reused across steps. For example,
            // title2 labels the key rotation steps and also the BackupKeysButton step that follows
            // them, while the backup window steps use title3.
            string title1 = resources.GetString("TourManageDorriNorTitle1");
            string title2 = resources.GetString("TourManageDorriNorTitle2");
            string title3 = resources.GetString("TourManageDorriNorTitle3");
            string title4 = resources.GetString("TourManageDorriNorTitle4");
            string title5 = resources.GetString("TourManageDorriNorTitle5");

            resources.GetString("TourManagerUsersTitle");

            // RepositoryButton appears twice in a row with different texts. The first has a Next
            // button, so the user reads it and continues; the second has none, so the tour stays
            // on the same element until it is moved on some other way. Each "Close…" step and each
            // button that opens a window likewise has no Next button.
            var tour = new Tour
            {
                Name = "Manage your team",
                ShowNextButtonDefault = false,
                Steps = new[]
                {
                    new Step("CentreTourInfoWidget", title1, resources.GetString("TourManageDorriNorStep1")),
                    new Step("ChangeMasterPasswordButton", title1, resources.GetString("TourManageDorriNorStep2")),
                    new Step("oldMasterPasswordEdit", title2, resources.GetString("TourManageDorriNorStep3")){ShowNextButton = true},
                    new Step("masterPaswordBox", title2, resources.GetString("TourManageDorriNorStep4")){ShowNextButton = true},
                     new Step("ForceUsersToUpdatePasswordsCheck", title2, resources.GetString("TourManageDorriNorStep5")){ShowNextButton = true},
                    new Step("CloseKeyRotationWindow", title2, resources.GetString("TourManageDorriNorStep6")),

                    new Step("BackupKeysButton", title2, resources.GetString("TourManageDorriNorStep7")),
                    new Step("BackupPassword", title3, resources.GetString("TourManageDorriNorStep8")){ShowNextButton = true},
                    
                      new Step("BackupFileName", title3, resources.GetString("TourManageDorriNorStep9")){ShowNextButton = true},
                    new Step("BackupLocation", title3, resources.GetString("TourManageDorriNorStep10")){ShowNextButton = true},
                    new Step("CloseBackupWindow", title3, resources.GetString("TourManageDorriNorStep11")),
                    new Step("EmergencyKeyButton", title3, resources.GetString("TourManageDorriNorEmergencyLogin")){ShowNextButton = true},


                    new Step("BackupDatabaseButton", title1, resources.GetString("TourManageDorriNorStep12")){ShowNextButton = true},
                    new Step("RepositoryButton", title1, resources.GetString("TourManageDorriNorStep13")){ShowNextButton = true},
                     new Step("RepositoryButton", title1, resources.GetString("TourManageDorriNorStep13_1")),

                    new Step("CloneRepoLocation", title4, resources.GetString("TourManageDorriNorStep14")){ShowNextButton = true},
                    new Step("DecryptRepoOnTheFly", title4, resources.GetString("TourManageDorriNorStep15")){ShowNextButton = true},
                    new Step("CloneToZipoFile", title4, resources.GetString("TourManageDorriNorStep16")){ShowNextButton = true},
                    new Step("CloseCloneWindow", title4, resources.GetString("TourManageDorriNorStep17")),
                    new Step("ManagerSettingsButton", title5, resources.GetString("TourManageDorriNorStep18")),

                    new Step("SettingsTimeOut", title5, resources.GetString("TourManageDorriNorStep19")){ShowNextButton = true},
                    new Step("SettingsDontSendEmails", title5, resources.GetString("TourManageDorriNorStep20")){ShowNextButton = true},
                    new Step("SettingsRemindMeToRotate", title5, resources.GetString("TourManageDorriNorStep21")){ShowNextButton = true},
                    new Step("SettingsExpirePassword", title5, resources.GetString("TourManageDorriNorStep22")){ShowNextButton = true},
                    new Step("SettingsClose", title5, resources.GetString("TourManageDorriNorStep23")),
                    
                    new Step("CentreTourInfoWidget", title1, resources.GetString("TourManageDorriNorStep24")),

                }

            };

            // As in the other tours, Start comes before the navigator call so that the skip acts
            // on this tour.
            tour.Start();

            // Only the ID of the current step is compared. Just after Start that step is the
            // opening CentreTourInfoWidget, so GoNext moves to ChangeMasterPasswordButton.
            if (skipFirstStep)
            {
                FeatureTour.GetNavigator()
                    .IfCurrentStepEquals("CentreTourInfoWidget")
                    .GoNext();
            }


        }
    }
}
