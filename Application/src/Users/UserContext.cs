/*
 * Tracks the signed-in user and their password for this client, and wraps user-related calls to
 * the EvviTia server service. Most methods open their own channel from a factory, call the server,
 * close the channel and turn any failure into GhostServiceException. Methods that take a ref proxy
 * use the caller's open channel instead. Logon hashes the password and asks the server. On
 * success, CompleteLogon records the logon and reloads User, and the Password is kept so MasterKey
 * can decrypt the master key on demand with User's keys. AddUser creates a key pair, encrypts the
 * master key and hashes the password before sending the user.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using DataControllers;
using DataObjects.Model;
using GVSecurity;
using DalmeTro;
using EvviTia;
using Utils;

namespace Users
{
	public class UserContext
	{
		public enum LogonType
		{
			None = 0,
			User,
			Manager
		}

		/// <summary>
		/// Holds the decrypted master key; null means it has not been decrypted yet.
		/// </summary>
		private Password _masterKeyPlain;

		public UserContext()
		{
			LogonUserType = LogonType.None;
			User = null;
		}

		public Password Password { get; set; }

		public void RefreshMasterKey()
		{
			// Clearing the cache makes the next MasterKey read decrypt again with the current User
			// and Password.
			_masterKeyPlain = null;
		}

		/// <summary>
		/// Decrypts on the first read using User.MasterKey, User.PrivateKey and Password, then
		/// serves the cached value. User and Password must be set first, as Logon does. If either
		/// changes, RefreshMasterKey must be called, or the old key is returned.
		/// </summary>
		public Password MasterKey
		{
			get
			{
				if (_masterKeyPlain == null)
				{
					_masterKeyPlain = SecurityContext.Instance.DecryptMasterKey(User.MasterKey, User.PrivateKey, Password);

				}
				return _masterKeyPlain;
			}
		}

		public User User { get; set; }

		/// <summary>
		/// The "-" placeholder is what several server calls receive as the acting user's name when
		/// nobody is logged on.
		/// </summary>
		public string CurrentUserName()
		{
			if (User != null)
			{
				return User.Name;
			}
			return "-";
		}

		public List<User> GetAllUsers(bool includeManagers)
		{
			try
			{
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
				{
					IEvviTia serverProxy = serverChannelFactory.CreateChannel();

					// The request is made in the name of the user held by
					// Context.Instance.UserContext, not by this instance's own User field.
					List<User> users = serverProxy.GetAllUsers(Application.Context.Instance.UserContext.User.Name,
						includeManagers);

					((IClientChannel) serverProxy).Close();

					return users;
				}
			}
			catch
			{
				throw new GhostServiceException();
			}
		}

		public RequestStatus AddUser(ref User user)
		{
			try
			{
				// user.Password is still plaintext here. Item1 of the new pair becomes the private
				// key and Item2 the public key.
				Tuple<string, string> newKeyPair = SecurityContext.Instance.CreateKeyPair(new Password(user.Password));

				user.PrivateKey = newKeyPair.Item1;
				user.PublicKey = newKeyPair.Item2;

				// Must run after the keys are set: it encrypts the master key with the new public
				// key and replaces the password with its hash, so only those values reach the
				// server.
				var status = SecureMasterKey(user, true);
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
				{
					IEvviTia serverProxy = serverChannelFactory.CreateChannel();

					// If securing failed, nothing is sent and DBObjectSecureFail is returned.
					if (status == SecurityResponse.Type.SuccessAllChecks)
					{
						var result =  serverProxy.AddUser(ref user, CurrentUserName());
						if (result == RequestStatus.OK)
						{
							// With a user logged on, two events are written: CreatedNewUser under
							// the creator's Id, and Created under the new user's Id. The new
							// user's Id is filled in by the server through the ref parameter.
							// During first setup, only CreatedNewUser is written, under the new
							// user's Id.
							if (Application.Context.Instance.UserContext.User != null)
							{
								// a user exists so add an event
								serverProxy.AddUserHistoryEvent(new UserHistory
								{
									ClientComputer = Environment.MachineName,
									EventType = UserHistory.UserHistoryEventType.CreatedNewUser,
									UserId = Application.Context.Instance.UserContext.User.Id,
									User = Application.Context.Instance.UserContext.CurrentUserName()
								});

								serverProxy.AddUserHistoryEvent(new UserHistory
								{
									ClientComputer = Environment.MachineName,
									EventType = UserHistory.UserHistoryEventType.Created,
									UserId = user.Id,
									User = Application.Context.Instance.UserContext.CurrentUserName()
								});
							}
							else
							{
								// the first user during the database setup
								serverProxy.AddUserHistoryEvent(new UserHistory
								{
									ClientComputer = Environment.MachineName,
									EventType = UserHistory.UserHistoryEventType.CreatedNewUser,
									UserId = user.Id
								});
							}
						}

						((IClientChannel) serverProxy).Close();
						return result;
					}

					return RequestStatus.DBObjectSecureFail;
				}
			}
			catch
			{
				throw new GhostServiceException();
			}
		}

		public RequestStatus GetUser(string username, Password password, out User user)
		{
			try
			{
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
				{
					IEvviTia serverProxy = serverChannelFactory.CreateChannel();

					 // Only the PBKDF2 string of the password leaves the client.
					 string passwordHash = password.ToPBKDF2_String();
					RequestStatus result = serverProxy.GetUser(username, passwordHash, out user);

					((IClientChannel) serverProxy).Close();
					return result;
				}
			}
			catch
			{
				throw new GhostServiceException();
			}
		}

		/// <summary>
		/// Without updateSecurity, the user is simply sent. With it, the server first re-keys the
		/// user's keys and assets using the old plaintext password. The change timestamp is set
		/// either way, but the PasswordChanged event and the update happen only when re-keying
		/// fully succeeds; otherwise DBObjectSecureFail is returned.
		/// </summary>
		public RequestStatus UpdateUser(ref IEvviTia proxy, User user, Password oldPassword, bool updateSecurity = false)
		{
			if (updateSecurity)
			{
				// will update the assets that the user has access too
				// keys, masterKey
				var status = UpdateUsersSecurityKeysAndAssets(ref proxy, ref user, oldPassword.Plaintext);
				user.LastPasswordChangeTimestamp = DateTime.Now.ToFileTimeUtc();
				if (status == SecurityResponse.Type.SuccessAllChecks)
				{
					if (updateSecurity)
					{
						proxy.AddUserHistoryEvent(new UserHistory
						{
							ClientComputer = Environment.MachineName,
							EventType = UserHistory.UserHistoryEventType.PasswordChanged,
							UserId = user.Id,
							User = string.Empty,
							Notes = "password changed"
						});
					}

					return  proxy.UpdateUser(user, CurrentUserName());
				}
				
				return RequestStatus.DBObjectSecureFail;
				
			}
			return proxy.UpdateUser(user, CurrentUserName());
		}

		/// <summary>
		/// Only a manager may delete users. If the server reports any user left undeleted, the
		/// result is UsersAreLoggedIn, even when others were removed.
		/// </summary>
		public RequestStatus DeleteUsers(ref IEvviTia serverProxy, List<User> users)
		{
			if (LoggedInAsManager())
			{
				List<User> usersThatHaveNotBeenDeleted;
				serverProxy.DeleteUsers(users, CurrentUserName(), out usersThatHaveNotBeenDeleted);

				if (usersThatHaveNotBeenDeleted.Count > 0)
				{
					return RequestStatus.UsersAreLoggedIn;
				}
				return RequestStatus.OK;
			}
			return RequestStatus.AccessDenied;
		}

		public bool LoggedInAsManager()
		{
			// Checks the user's administrator flag, not LogonUserType; CompleteLogon sets
			// LogonUserType to User even for managers.
			return User.IsAdministrator();
		}

		public LogonType LogonUserType { get; set; }

		public void Logout()
		{
			try
			{
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
				{
					IEvviTia serverProxy = serverChannelFactory.CreateChannel();

					// Reloading first means the update writes back the server's current copy with
					// only LoggedIn changed. If no user is loaded, no logoff is recorded.
					RefreshUser(ref serverProxy);

					// Mark the user as being LoggedOut and send it up to the server to persist it
					if (User != null)
					{
						User.LoggedIn = false;
						serverProxy.UpdateUser(User, CurrentUserName());
						
						serverProxy.AddUserHistoryEvent(new UserHistory
						{
							ClientComputer = Environment.MachineName,
							EventType = UserHistory.UserHistoryEventType.Logoff,
							UserId = User.Id
						});
					}

					((IClientChannel) serverProxy).Close();
					// Reached only when every call succeeded. On failure, the exception is logged
					// and swallowed, and LogonUserType, User and Password keep their values.
					LogonUserType = LogonType.None;
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Log(e);
			}
		}

		public RequestStatus Logon(string username, Password password)
		{
			try
			{
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:00:10", "00:00:10"))
				{
					IEvviTia serverProxy = serverChannelFactory.CreateChannel();

					string passwordHash = password.ToPBKDF2_String();
					// The client's assembly version is sent along with the credentials.
					string uiVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

					User user;
					RequestStatus status = serverProxy.AttemptLogon(username, passwordHash, uiVersion, out user);

					// AlreadyLoggedIn, OK and PasswordRefresh all complete the logon, and
					// CompleteLogon's status replaces the server's status. For example,
					// AlreadyLoggedIn followed by a completed OK returns OK.
					if (status == RequestStatus.AlreadyLoggedIn || status == RequestStatus.OK ||
					    status == RequestStatus.PasswordRefresh)
					{
						var completed = CompleteLogon(ref serverProxy, user, (status == RequestStatus.AlreadyLoggedIn));
						// A password that must be changed is still reported, so the caller asks for a new one.
						status = status == RequestStatus.PasswordRefresh ? status : completed;
						Password = password;
					}
					else
					{
						// An account that has not been onboarded is still logged on and reported
						// as OK despite AccessDenied or AccountDeactivated. An onboarded account
						// is only stored in User, and the denial status is returned.
						if (status == RequestStatus.AccessDenied || status == RequestStatus.AccountDeactivated)
						{
							if (!user.OnBoarded)
							{
								CompleteLogon(ref serverProxy, user, (status == RequestStatus.AlreadyLoggedIn));
								Password = password;
								status = RequestStatus.OK;
							}
							else
							{
								User = user;
							}
						}
					}

					((IClientChannel) serverProxy).Close();
					return status;
				}
			}
			catch (CommunicationObjectFaultedException)
			{
				return RequestStatus.ServerIsFaulted;
			}
			catch (EndpointNotFoundException)
			{
				return RequestStatus.EndpointNotFoundException;
			}
			catch (TimeoutException)
			{
				return RequestStatus.ServerRequestTimedOut;
			}
			catch
			{
				return RequestStatus.Fail;
			}
		}

		/// <summary>
		/// The server completes the logon and a logon event is recorded. User is then reloaded by
		/// name, using the password value on the user object the server returned.
		/// </summary>
		private RequestStatus CompleteLogon(ref IEvviTia serverProxy, User user, bool hasActiveSession)
		{
			
				RequestStatus status  = serverProxy.CompleteLogon(user, CurrentUserName());
				LogonUserType = LogonType.User;
			
			serverProxy.AddUserHistoryEvent(new UserHistory
			{
				ClientComputer = Environment.MachineName,
				EventType = UserHistory.UserHistoryEventType.Loggon,
				UserId = user.Id,
				User = string.Empty
			});

			User contextUser;
			serverProxy.GetUser(user.Name, user.Password, out contextUser);

			User = contextUser;
			return status;
		}

		public bool CanLogin()
		{
			return true;
		}

		public void SuspendLogins()
		{
		}

		public string RemainingSuspensionPeriod()
		{
			return "2 mins";
		}

		public void RefreshUser(ref IEvviTia serviceProxy)
		{
			if (User != null)
			{
				// Replaces User with the server's copy looked up by Id; nothing happens when no
				// user is loaded.
				User = serviceProxy.GetUserOrNull(User.Id);
			}

		}

		public bool UserIsLocked()
		{
			try
			{
				using (var serverChannelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
				{
					IEvviTia serverProxy = serverChannelFactory.CreateChannel();

					RefreshUser(ref serverProxy);

					((IClientChannel) serverProxy).Close();
					// Reads the lock flag from the copy just reloaded from the server.
					return User.AccountLocked;
				}
			}
			catch
			{
				throw new GhostServiceException();
			}
		}

		public SecurityResponse.Type UpdateUsersSecurityKeysAndAssets(ref IEvviTia serverProxy, ref User user, string oldPass)
		{
			return serverProxy.UpdateUsersSecurityKeysAndAssets(ref user, oldPass);
		}

		/// <summary>
		/// Changes the user in place. The master key is RSA-encrypted with the user's public key
		/// only when it is not empty, and the password is replaced by its hash only when asked.
		/// Calling it twice would encrypt and hash again. A SecurityException becomes its Type as
		/// the result; other exceptions propagate.
		/// </summary>
		public SecurityResponse.Type SecureMasterKey(User user, bool shouldUpdatePassword = false)
		{
			SecurityResponse.Type response = SecurityResponse.Type.SuccessAllChecks;

			try
			{
				if (!string.IsNullOrEmpty(user.MasterKey))
				{
					user.MasterKey = SecurityContext.Instance.EncryptStringRSA(user.MasterKey, user.PublicKey);
				}

				if (shouldUpdatePassword)
				{
					user.Password = SecurityContext.Instance.PasswordHash(user.Password);
				}
			}
			catch (SecurityException se)
			{
				response = se.Type;
			}

			return response;
		}
	}
}
