/*
 * Keeps one process-wide list of running background jobs and decides whether a new job may start.
 * Callers pass a JobQuery to CanStartJob, which picks a rule by job type. Most rules look for
 * conflicting jobs in the list; when one is found, they show a WinForms message box and return
 * false. A job enters the list only through Post, which hands out the next number, and leaves only
 * through Remove with that number or through ClearJobs, so each Post must be paired with a Remove.
 * Idle, CanAutoLogout and CanShutDown read the same list to make application-wide decisions.
 */
using System.Collections.Generic;
using System.Windows;

namespace DorriNor
{
    public class JobBoard
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the single board once, on the first read of
        /// Instance, even if several threads reach it together.
        /// </summary>
        private static readonly System.Lazy<JobBoard> lazy =
                new System.Lazy<JobBoard>( () => new JobBoard() );

        public static JobBoard Instance { get { return lazy.Value; } }

        private JobBoard()
        {
            this.Jobs = new List<Job>();
            // The counter starts at 1, and Post increments it before assigning, so the first
            // posted job gets number 2, the next one 3, and so on.
            this.JobNumber = 1;
        }

        /// <summary>
        /// One running job as stored in Jobs; the rules in this class compare only its Type and
        /// AssetId.
        /// </summary>
        public class Job
        {
            public int JobNumber
            {
                get;
                set;
            }

            public JobType Type
            {
                get;
                set;
            }

            public JobZone Zone
            {
                get;
                set;
            }

            public int Owner
            {
                get;
                set;
            }

            public int AssetId
            {
                get;
                set;
            }

            public bool ZoneExclusive
            {
                get;
                set;
            }

            public bool IsProgramExclusive
            {
                get;
                set;
            }

        }

        /// <summary>
        /// Describes the job someone wants to start. CanStartJob switches on Type, and several
        /// rules compare AssetId with the running jobs.
        /// </summary>
        public class JobQuery
        {
            public JobZone Zone
            {
                get;
                set;
            }

            public int AssetId
            {
                get;
                set;
            }

            public int Owner
            {
                get;
                set;
            }

            public JobType Type
            {
                get;
                set;
            }
        }

        /// <summary>
        /// CanStartJob has a case for eighteen of these values. ManagerSettings,
        /// AddingFolderShareKeys, MovingFolders and the five Showing report types fall through to
        /// its default branch and throw NotImplementedException.
        /// </summary>
        public enum JobType
        {
            AddingFiles,
            RemovingFiles,
            EditingFile,
            DownloadFile,
            ViewingFile,
            RefreshingFiles,
            FilteringFiles,
            AddingFolders,
            AddingMonitoredFolders,
            RemovingFolders,
            Logoff,
            ManagerSettings,
            AddingFolderShareKeys,
            AddingNewUser,
            RotatingMasterPassword,
            UpdateLicence,
            CloneRepoToLocal,
            SharingFiles,
            MovingFiles,
            BackingUpDatabase,
            ShowingFileAuditReport,
            ShowingFileHistoryReport,
            ShowingFolderAuditReport,
            ShowingMyAuditReport,
            ShowingUserAudit,
            MovingFolders
        }

        public enum JobZone
        {
            ProjectFolders,
            ProjectFiles,
            Project,
            Licence,
            Repo,
            Database
        }

        /// <summary>
        /// Has a public setter, so assigning a new list drops every posted job from the board's
        /// view.
        /// </summary>
        public List<Job> Jobs
        {
            get;
            set;
        }

        /// <summary>
        /// The last number Post handed out, not a count of jobs; it is never reset by Remove or
        /// ClearJobs.
        /// </summary>
        public int JobNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Overwrites any number already on the job and adds the job even if the same object is
        /// already listed. It returns the new number, which the caller keeps for Remove. Example:
        /// after two posts the counter is 3; a third post raises it to 4, stamps the job with 4 and
        /// returns 4.
        /// </summary>
        public int Post( Job job )
        {
            this.JobNumber += 1;
            job.JobNumber = JobNumber;
            Jobs.Add( job );
            return JobNumber;
        }

        /// <summary>
        /// Removes every job carrying that number; an unknown number, or one already removed,
        /// changes nothing.
        /// </summary>
        public void Remove( int jobNumber )
        {
            Jobs.RemoveAll( j => j.JobNumber == jobNumber );
        }

        /// <summary>
        /// Only checks and never posts: a caller that gets true still has to Post its job before
        /// later checks can see it. EditingFile uses the same rule as ViewingFile, and
        /// UpdateLicence always passes.
        /// </summary>
        public bool CanStartJob( JobQuery jobQuery )
        {
            bool canStart = false;
            switch( jobQuery.Type )
            {
                case JobType.RefreshingFiles:
                case JobType.FilteringFiles:
                    canStart = CanRefreshProjectFolder( jobQuery );
                    break;
                case JobType.AddingFiles:
                case JobType.AddingFolders:
                case JobType.AddingMonitoredFolders:
                    canStart = CanAddFilesToProjectFolder( jobQuery );
                    break;
                case JobType.RemovingFiles:
                    canStart = CanRemoveFilesFromProjectFolder( jobQuery );
                    break;
                case JobType.Logoff:
                    canStart = CanLogOff();
                    break;
                case JobType.RemovingFolders:
                    canStart = CanRemoveProjectFolder( jobQuery );
                    break;
                case JobType.ViewingFile:
                    canStart = CanViewFile( jobQuery );
                    break;
                case JobType.EditingFile:
                    canStart = CanViewFile( jobQuery );
                    break;
                case JobType.DownloadFile:
                    canStart = CanDownloadFile();
                    break;
                case JobType.AddingNewUser:
                    canStart = CanAddNewUser( jobQuery );
                    break;
                case JobType.RotatingMasterPassword:
                    canStart = CanRotateMasterKeys();
                    break;
                case JobType.UpdateLicence:
                    canStart = CanUpdateLicence();
                    break;
                case JobType.CloneRepoToLocal:
                    canStart = CanCloneRepo();
                    break;
                case JobType.SharingFiles:
                    canStart = CanShareFiles();
                    break;
                case JobType.BackingUpDatabase:
                    canStart = CanBackupDatabase();
                    break;
                case JobType.MovingFiles:
                    canStart = CanMoveFiles();
                    break;
                default:
                    throw new System.NotImplementedException( "Unknown job type" );
            }

            return canStart;
        }

        /// <summary>
        /// The message is formatted with the title, the job count and two plural suffixes. With one
        /// job both suffixes are empty; with three jobs both are "s".
        /// </summary>
        private bool CanLogOff()
        {
            bool canLogOff = true;
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "LogOffWhenJobsAreRunning" ),ResourceStringManager.Instance.ResourceManager.GetString("Title"), Jobs.Count, Jobs.Count == 1 ? "" : "s", Jobs.Count == 1 ? "" : "s" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                canLogOff = false;
            }
            return canLogOff;
        }

        /// <summary>
        /// True only when no job of any type is posted.
        /// </summary>
        public bool Idle()
        {
            if( Jobs.Count > 0 )
                return false;

            return true;
        }

        /// <summary>
        /// An empty board allows auto logout. Otherwise any one of the nine listed types blocks it,
        /// while jobs such as viewing, editing, refreshing or adding a new user do not.
        /// </summary>
        public bool CanAutoLogout()
        {
            if( Jobs.Count > 0 )
            {
                if( Jobs.Find( j => j.Type == JobType.RotatingMasterPassword) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.AddingFiles ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.MovingFiles ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.DownloadFile ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.AddingFolders ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.BackingUpDatabase ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.CloneRepoToLocal ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.RemovingFiles ) != null )
                    return false;
                if( Jobs.Find( j => j.Type == JobType.SharingFiles ) != null )
                    return false;
            }

            return true;
        }

        public void ClearJobs()
        {
            Jobs.Clear();
        }

        /// <summary>
        /// Blocks when any running job, whatever its type, has the same AssetId. Jobs posted
        /// without an AssetId carry 0, so they match a query whose AssetId is also 0.
        /// </summary>
        private bool CanViewFile( JobQuery jobQuery )
        {
            if( Jobs.Find( j => j.AssetId == jobQuery.AssetId ) != null )
            {
                System.Windows.Forms.MessageBox.Show( ResourceStringManager.Instance.ResourceManager.GetString( "FileAlreadyOpenForViewing" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }

            return true;
        }

        private bool CanUpdateLicence()
        {
            return true;
        }

        /// <summary>
        /// Sharing, moving, database backup, cloning and key rotation all follow this pattern: any
        /// running job at all blocks them, and they show their own resource message formatted with
        /// the title.
        /// </summary>
        private bool CanShareFiles()
        {
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "CanNotShareFilesMessage" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }
            return true;
        }

        private bool CanMoveFiles()
        {
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "CanNotMoveFilesMessage" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }
            return true;
        }

        private bool CanBackupDatabase()
        {
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "CannotBackupServerDBMessage" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }

            return true;
        }

        private bool CanCloneRepo()
        {
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "CanStartCloneRepoToLocal" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }

            return true;
        }

        private bool CanRotateMasterKeys()
        {
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "CantStartKeyRotationProcessAlreadyRunning" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs a fully idle board and, unlike the blocking rules around it, shows no message, so
        /// the caller has to tell the user.
        /// </summary>
        private bool CanDownloadFile()
        {
            return Idle();
        }

        /// <summary>
        /// Reached only from the AddingNewUser case, so jobQuery.Type here is AddingNewUser. Either
        /// another user being added or any folder being added blocks it.
        /// </summary>
        private bool CanAddNewUser( JobQuery jobQuery )
        {
            if( Jobs.Find( j => j.Type == jobQuery.Type || j.Type == JobType.AddingFolders ) != null )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "ServerIsAddingNewUser" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blocks on a job with the same AssetId, or on any clone job whatever its asset.
        /// </summary>
        private bool CanRemoveProjectFolder( JobQuery jobQuery )
        {
            if( Jobs.Find( j => j.AssetId == jobQuery.AssetId || j.Type == JobType.CloneRepoToLocal ) != null )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "SelectedProjectFolderIsBusy" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                return false;
            }

            return true;
        }

        /// <summary>
        /// A silent check: refreshing and filtering are refused only by a job on the same AssetId,
        /// and no message box is shown.
        /// </summary>
        private bool CanRefreshProjectFolder( JobQuery jobQuery )
        {
            if( Jobs.Find( j => j.AssetId == jobQuery.AssetId ) == null )
                return true;

            return false;
        }

        /// <summary>
        /// Ignores the query's AssetId, so a running add, remove, folder add, folder removal or key
        /// rotation job anywhere blocks adding, even to another folder. A running
        /// AddingMonitoredFolders job is not in this list and does not block.
        /// </summary>
        private bool CanAddFilesToProjectFolder( JobQuery jobQuery )
        {
            if( Jobs.Find( j => j.Type == JobType.AddingFiles || j.Type == JobType.RotatingMasterPassword 
            || j.Type == JobType.AddingFolders || j.Type == JobType.RemovingFiles || j.Type == JobType.RemovingFolders ) == null )
                return true;

            System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "SelectedProjectFolderIsBusy" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
            return false;
        }

        /// <summary>
        /// Refused when a job uses the same AssetId, or when any refresh, clone or share job is
        /// running anywhere. Removals running on other assets do not block.
        /// </summary>
        private bool CanRemoveFilesFromProjectFolder( JobQuery jobQuery )
        {
            if( Jobs.Find( j => j.AssetId == jobQuery.AssetId || j.Type == JobType.RefreshingFiles
            || j.Type == JobType.CloneRepoToLocal  ||
               j.Type == JobType.SharingFiles ) == null )
                return true;

            System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "SelectedProjectFolderIsBusy" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ) ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
            return false;
        }

        /// <summary>
        /// Shows the same count-and-plural message as CanLogOff, using the CantShutDownMessage
        /// resource. An empty board returns true without showing any dialog.
        /// </summary>
        public bool CanShutDown()
        {
            bool canShutdown = true;
            if( Jobs.Count > 0 )
            {
                System.Windows.Forms.MessageBox.Show( string.Format( ResourceStringManager.Instance.ResourceManager.GetString( "CantShutDownMessage" ),ResourceStringManager.Instance.ResourceManager.GetString("Title"), Jobs.Count, Jobs.Count == 1 ? "" : "s", Jobs.Count == 1 ? "" : "s" ), ResourceStringManager.Instance.ResourceManager.GetString( "Title" ), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
                canShutdown = false;
            }
            return canShutdown;
        }
    }
}
