/*
 * Keeps one process-wide context that holds the current user session, access checks, program
 * information, the security singleton and the licence claim fetched from the server. The licence
 * claim is set only by RefreshLicenceClaims, which StartUpChecks calls on a fresh server channel
 * before asking whether the repository exists. Other code, such as FunctionalEntitlement, reads
 * the claim through Instance. The setup helpers write application information to the server and
 * copy server details into the SystemInfo singleton.
 */
using System;
using System.IO;
using System.ServiceModel;
using BusinessObjects;
using DataControllers;
using DataObjects.Model;
using DalmeTro;
using EvviTia;
using GVSecurity;
using Licencing;
using SystemInfo;
using Users;

namespace Application
{
	public class Context
	{
		/// <summary>
		/// Lazy&lt;T&gt; in its default thread-safe mode runs the factory once, on the first read
		/// of Instance, even when callers race.
		/// </summary>
		private static readonly Lazy<Context> lazy = new Lazy<Context>(() => new Context());

		public static Context Instance
		{
			get { return lazy.Value; }
		}

		/// <summary>
		/// A new UserContext starts with no logged-on user and LogonType.None.
		/// </summary>
		private Context()
		{
			UserContext = new UserContext();
			AccessVerifier = new AccessVerifier();
			ProgramInfo = SystemInfo.SystemInfo.Instance;
			SecurityContext = GVSecurity.SecurityContext.Instance;
		}

		~Context()
		{
		}

		public enum SessionStatus
		{
			Active,
			LockedByManager,
			LoggedOnElsewhere
		}

		public SystemInfo.SystemInfo ProgramInfo { get; set; }
		public SecurityContext SecurityContext { get; set; }
		public Claim LicenceClaim { get; set; }
		public UserContext UserContext { get; set; }
		public AccessVerifier AccessVerifier { get; set; }

		/// <summary>
		/// LicenceClaim is replaced only when the server answers OK. On any other status the
		/// previous claim stays (null if none was ever fetched) and that status is returned.
		/// </summary>
		public RequestStatus RefreshLicenceClaims(ref IEvviTia proxy)
		{
			Claim claim;
			var status = proxy.GetLicenceClaim(out claim);
			if (status == RequestStatus.OK)
			{
				LicenceClaim = claim;
				return RequestStatus.OK;
			}

			return status;
		}

		/// <summary>
		/// Only the existence of the project file is checked, not its content.
		/// </summary>
		public bool FirstRun()
		{
			return !File.Exists(SystemInfo.SystemInfo.Instance.ProjectFilePath);
		}

		public SessionStatus ValidateSession()
		{
			return SessionStatus.Active;
		}

		/// <summary>
		/// The key rotation time is the current time as a UTC Windows file time, in 100-nanosecond
		/// ticks since 1601.
		/// </summary>
		public void SetApplicationInfo(ref IEvviTia proxy, int registrationStatus = 0, int mode = 0)
		{
			var appInfo = new ApplicationInfo
			{
				SystemSetup = true,
				RegistrationStatus = registrationStatus,
				Status = ApplicationInfo.ServerStatus.OK,
				LastKeyRotationDate = DateTime.Now.ToFileTimeUtc(),
				DaysBeforeRotationRequest = 90,
				DaysBeforeUsersMustRefreshPassword = -1,
				LastKeyBackupDate = 0
			};

			proxy.AddApplicationInformation(appInfo);
		}

		/// <summary>
		/// The project is matched by server computer name, and only the folder of its DatabasePath
		/// is kept. For example, C:\Data\repo.db gives C:\Data.
		/// </summary>
		public void SetDatabaseAndServerDetails(string serverName, string serverIp)
		{
			ServerItemManager projectItemConfig = new ServerItemManager();

			//--- Get the Directory Name where the DB is ...
			SystemInfo.SystemInfo.Instance.DatabaseDirName = Path.GetDirectoryName(projectItemConfig.Projects.Find(x => x.ServerComputerName == serverName).DatabasePath);
			SystemInfo.SystemInfo.Instance.ServerName = serverName;
			SystemInfo.SystemInfo.Instance.ServerIpAddress = serverIp;
		}

		public RequestStatus StartUpChecks()
		{
			try
			{
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
				{
					var serverProxy = serverChannelFactory.CreateChannel();

					// The status from the licence refresh is not used; the caller receives only
					// the repository check's result.
					RefreshLicenceClaims(ref serverProxy);
					var result = serverProxy.RepositoryExists();

					((IClientChannel) serverProxy).Close();
					return result;
				}
			}
			catch (Exception)
			{
				// Any failure, whether in the licence refresh, the repository check or the
				// channel, surfaces as GhostServiceException, and the original exception is
				// dropped.
				throw new GhostServiceException();
			}
		}
	}
}
