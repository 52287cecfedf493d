/*
 * Decides whether a feature area may be used, based on the licence claim held by Context.Instance.
 * Each area first gets an edition status. Core file, folder and setting areas are always OK, user
 * management is OK only when the claim grants the user module, reports are OK only for the
 * business edition, and anything else is HigherEdition. When a claim exists, its licence state
 * then overrides that result in a fixed priority: expired trial, then re-authentication, then
 * subscription grace, then subscription stop. Callers reach it through a lazily created singleton.
 */
using System;

namespace Application
{
	public class FunctionalEntitlement
	{
		public enum Area
		{
			AddFiles,
			RemoveFiles,
			RemoveFileDatabaseRecord,
			AddFolder,
			ShredFiles,
			OpenFiles,
			EditFiles,
			DownloadFiles,
			UnlockFile,
			ShareFiles,
			SendToCloud,
			AddProjectFolder,
			RemoveProjectFolder,
			EditProjectFolder,
			MasterPassword,
			BackupKeys,
			Settings,
			EditCurrentUser,
			AddUser,
			EditUser,
			DeleteUser,
			BlockUser,
			ViewUsers,
			ForceUserPasswordChange,
			ResetUserPassword,
			Repo,
			UserReports,
			FileHistoryReport,
			FileAuditReport,
			FolderAuditReport,
			Servers,
			
		}

		public enum Status
		{
			OK, // affordance available for you to use	
			HigherEdition,
			NoAccess,
			TrialExpired,
			RequiresReAuth,
			SubscriptionExpired,          

			SubscriptionExpiredStop
		}


		public Status HasFunctionalEntitlement(Area area)
		{
			// The result comes only from the licence check.
			return HasLicenceEntitlement(area);
		}

		private Status HasLicenceEntitlement(Area area)
		{
			// HigherEdition is the default, so an area missing from the switch, or a gated area
			// whose claim check fails, reports that a higher edition is needed.
			Status ret = Status.HigherEdition;

			switch (area)
			{
				case Area.AddFiles:
				case Area.RemoveFiles:
				case Area.AddFolder:
				case Area.ShredFiles:
				case Area.OpenFiles:
				case Area.EditFiles:
				case Area.DownloadFiles:
				case Area.UnlockFile:
				case Area.ShareFiles:
				case Area.SendToCloud:
				case Area.AddProjectFolder:
				case Area.RemoveProjectFolder:
				case Area.EditProjectFolder:
				case Area.MasterPassword:
				case Area.BackupKeys:
				case Area.Settings:
				case Area.EditCurrentUser:
				case Area.Repo:
					ret = Status.OK;
					break;

				case Area.RemoveFileDatabaseRecord:
				case Area.AddUser:
				case Area.EditUser:
				case Area.DeleteUser:
				case Area.BlockUser:
				case Area.ForceUserPasswordChange:
				case Area.ResetUserPassword:
					// These gated branches read the claim loaded by Context.RefreshLicenceClaims.
					if (Context.Instance.LicenceClaim.HasAccessToUserModule())
						ret = Status.OK;
					break;

				case Area.UserReports:
				case Area.FileHistoryReport:
				case Area.FileAuditReport:
				case Area.FolderAuditReport:
					if (Context.Instance.LicenceClaim.IsBusinessEdition())
						ret = Status.OK;
					break;
				case Area.Servers:
					ret = Status.OK;
					break;
			}


			// These overrides replace any edition result, including OK. For example, an expired
			// trial turns even AddFiles into TrialExpired.
			if (Context.Instance.LicenceClaim != null)
			{
				// TimeSpan.Days truncates toward zero. An expiry 3 days before today gives -3,
				// which is SubscriptionExpired. Eight or more days gives SubscriptionExpiredStop.
				// Because of truncation, an expiry time 8.5 days back reads as -8 (stop), while
				// 7.5 days reads as -7 (grace). An expiry today or later changes nothing.
				var subscriptionTimeRemaining = Context.Instance.LicenceClaim.LicenceExpireDate - DateTime.Today;

				if (Context.Instance.LicenceClaim.IsTrialMode && Context.Instance.LicenceClaim.TrialHasExpired)
					ret = Status.TrialExpired;
				else if (Context.Instance.LicenceClaim.ReAuthRequired)
					ret = Status.RequiresReAuth;
				else if (subscriptionTimeRemaining.Days < 0 && subscriptionTimeRemaining.Days > -8)
					ret = Status.SubscriptionExpired;
				else if (subscriptionTimeRemaining.Days < 0 && subscriptionTimeRemaining.Days <= -8)
					ret = Status.SubscriptionExpiredStop;
			}

			return ret;
		}


		/// <summary>
		/// A single shared instance is created on the first read of Instance.
		/// </summary>
		private static readonly Lazy<FunctionalEntitlement> lazy = new Lazy<FunctionalEntitlement>(() => new FunctionalEntitlement());

		public static FunctionalEntitlement Instance
		{
			get { return lazy.Value; }
		}

		private FunctionalEntitlement()
		{
		}
	}
}
