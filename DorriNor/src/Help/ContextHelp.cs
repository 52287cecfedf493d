/*
 * Maps a help feature to the name of an HTML help page and opens that page. Callers pass an
 * eFeature value to Show. A switch turns that value into a page name, and several features share
 * one page. The name is then appended to the program's help link base with an .html suffix and
 * passed to Process.Start. The class keeps no state, so calls may come in any order.
 */
namespace DorriNor.Help
{
    using System.Diagnostics;

    /// <summary>
    /// Class to handle launching the context help
    /// for the manager from an easy call in the
    /// codebehinds.
    /// </summary>
    public static class ContextHelp
    {
        #region Public Enums

        /// <summary>
        /// Features that have help files defined
        /// </summary>
        public enum eFeature
        {
            /// <summary>
            /// Each member maps to a page in Show. Adding a member without a matching case there
            /// leaves the page name as "Not set".
            /// </summary>
            GettingStartedHelp,
            MasterPasswordHelp,
            CreateUserWindow,
            UserListWindow,
            ManagerReports,
            FileAuditReport,
            FolderAuditReport,
            UserAuditReport,
            ProjectFolderWindow,
            ProjectMultiFolders,
            ManagerEditUserWindow,
            NewUserAccount,
            EditUserAccount,
            ManagerSettings,
            OnBoardingInitial,
            OnBoardingNewServer,
            OnBoardingManager,
            OnBoardingMasterKey,
            OnBoardingDriveSetup,
            BackupKeys,
            RestoreKeys,
            ActivatingProduct,
            ReauthoriseProduct,
            UpgradingProduct,
            SharingFile,
            BackupServer,
            CloneRepo,
            ManageServers,
            FirewallAndNetworks
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Show's context help for a given feature
        /// </summary>
        public static void Show(ContextHelp.eFeature feature)
        {
            // This default is kept only when the value matches no case, for example an integer
            // cast to eFeature outside the declared members. The URL then ends in "Not set.html".
            string sPageName = "Not set";

            switch(feature)
            {
                case eFeature.MasterPasswordHelp:
                    sPageName = "MasterPasswordHelp";
                    break;

                case eFeature.CreateUserWindow:
                    sPageName = "CreateUserWindow";
                    break;

                case eFeature.GettingStartedHelp:
                    sPageName = "GettingStartedHelp";
                    break;

                // ManagerReports and FileAuditReport both give the page name in lower case as
                // "reports".
                case eFeature.ManagerReports:
                    sPageName = "reports";
                    break;

                case eFeature.FileAuditReport:
                    sPageName = "reports";
                    break;

                // UserListWindow shares the ManageUsers page with the three user-account features
                // further down.
                case eFeature.UserListWindow:
                    sPageName = "ManageUsers";
                    break;

                case eFeature.ProjectFolderWindow:
                    sPageName = "ProjectFolderWindow";
                    break;

                case eFeature.ProjectMultiFolders:
                    sPageName = "ProjectMultiFolders";
                    break;

                // Managing, creating and editing users all open the same ManageUsers page.
                case eFeature.ManagerEditUserWindow:
                    sPageName = "ManageUsers";
                    break;
                case eFeature.NewUserAccount:
                    sPageName = "ManageUsers";
                    break;
                case eFeature.EditUserAccount:
                    sPageName = "ManageUsers";
                    break;
                case eFeature.ManagerSettings:
                    sPageName = "ManagerSettings";
                    break;
                // All five onboarding steps, from here to OnBoardingDriveSetup, open the
                // GettingStartedHelp page.
                case eFeature.OnBoardingInitial:
                    sPageName = "GettingStartedHelp";
                    break;

                case eFeature.OnBoardingNewServer:
                    sPageName = "GettingStartedHelp";
                    break;

                case eFeature.OnBoardingManager:
                    sPageName = "GettingStartedHelp";
                    break;
                case eFeature.OnBoardingMasterKey:
                    sPageName = "GettingStartedHelp";
                    break;
                case eFeature.OnBoardingDriveSetup:
                    sPageName = "GettingStartedHelp";
                    break;

                case eFeature.BackupKeys:
                    sPageName = "BackupKeys";
                    break;

                case eFeature.RestoreKeys:
                    sPageName = "RestoreKeys";
                    break;

                case eFeature.ActivatingProduct:
                    sPageName = "ActivatingProduct";
                    break;

                // Reauthorising and upgrading open the same ActivatingProduct page as activation.
                case eFeature.ReauthoriseProduct:
                    sPageName = "ActivatingProduct";
                    break;

                case eFeature.UpgradingProduct:
                    sPageName = "ActivatingProduct";
                    break;

                case eFeature.SharingFile:
                    sPageName = "SharingFile";
                    break;

                case eFeature.BackupServer:
                    sPageName = "BackupServer";
                    break;

                case eFeature.CloneRepo:
                    sPageName = "CloneRepo";
                    break;

                // Folder and user audit reports use "Reports" with a capital R. The resulting URL
                // text therefore differs in case from the one built for ManagerReports and
                // FileAuditReport.
                case eFeature.FolderAuditReport:
                    sPageName = "Reports";
                    break;

                case eFeature.UserAuditReport:
                    sPageName = "Reports";
                    break;

                case eFeature.ManageServers:
                    sPageName = "ManageServers";
                    break;

                // Here the page name differs from the member name, so the page opened is
                // NetworkSetup.html.
                case eFeature.FirewallAndNetworks:
                    sPageName = "NetworkSetup";
                    break;
            }            

            // No separator is inserted, so HelpLinkBase must already end with the character that
            // comes before the page name. For example, CloneRepo produces HelpLinkBase followed by
            // "CloneRepo.html".
            Process.Start(Application.Context.Instance.ProgramInfo.HelpLinkBase + sPageName + ".html");
        }

        #endregion
    }
}
