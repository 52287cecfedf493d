/*
 * Turns TurboActivate licensing calls into a Claim that describes what the current install is
 * entitled to. RefreshLicence must run before LoadClaims or GetProductCode. It first runs the
 * genuineness check, which sets IsActivated and ReactivationIsRequired, and then sets the trial
 * state. LoadClaims reads those properties to choose one of three results: a claim built from the
 * licence's feature values, a fixed trial claim, or null. Activate, Deactivate and
 * UpdateProductKey change the stored product key but do not update these properties, so
 * RefreshLicence has to run again afterwards.
 */
using System;
using System.Linq;


namespace Licencing
{
    public class LicenceManager
    {
        /// <summary>
        /// CreateTrialClaim reports these user count, edition and server count while the product
        /// runs on a trial.
        /// </summary>
        private const int NumberOfTrialUsers = 3;
        private const Edition.Variant TrialEdition = Edition.Variant.Business;
        private const int NumberOfTrialServers = 1;
        private const string VersionGuid = "YOUR-VERSION-GUID";
        private string TrailModeLabel = "Trial mode";
		/// <summary>
		/// UseTrial and TrialDaysRemaining both get these flags, so both calls refer to the same
		/// system-wide verified trial.
		/// </summary>
		private readonly TA_Flags trialFlags =(TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL);
        private Claim _claim;
    
        #region properties
        private TurboActivate TurboActivate { get; set; }
        private bool HasGenuineActivation { get; set; }
        public bool IsTrial { get; set; }
        public bool TrialHasExpired { get; set; }
        public bool IsActivated { get; set; }
        public bool ReactivationIsRequired { get; set; }
        public UInt32 TrialDaysRemaining { get; set; }	
        #endregion      
      
        /// <summary>
        /// Both values go to IsGenuine as the interval between online checks and the grace length,
        /// in days.
        /// </summary>
        private uint DaysBetweenChecks = 90;
        private uint GracePeriodLength = 14;

        public LicenceManager()
        {
        
            // Any exception from creating the TurboActivate instance is caught here, so
            // constructing a LicenceManager does not throw.
            try
            {
                TurboActivate = new TurboActivate(VersionGuid, null);
            }
            catch (Exception ex)
            {  
            }
        }

        public void RefreshLicence()
        {
            CheckLicence();
        }

        private void CheckLicence()
        {
                // This runs first and sets IsActivated and ReactivationIsRequired; SetTrialStatus
                // then sets IsTrial and the trial day count, and LoadClaims reads all of them.
                CheckIfGenuine();
                SetTrialStatus();
        }

        private void SetTrialStatus()
        {
            try
            {
                // --- check if client is in trial more

                IsTrial = !TurboActivate.IsActivated();
                // IsTrial comes from the library's own activation state, not from the IsActivated
                // property. A key that is activated but fails the genuine check is therefore
                // neither trial nor activated, and LoadClaims returns null for it.
                if (IsTrial)
                {
                    // UseTrial starts or resumes the trial before the remaining days are read.
                    // When the product is not on a trial, the trial fields keep their earlier
                    // values.
                    TurboActivate.UseTrial(trialFlags);		//System
                    TrialDaysRemaining = TurboActivate.TrialDaysRemaining(trialFlags);
                    // For example, 0 remaining days sets TrialHasExpired to true, and 5 remaining
                    // days sets it to false.
                    TrialHasExpired = TrialDaysRemaining == 0 ? true  : false;
                }
            }
            catch (TurboActivateException ex)
            {
                // An expired trial counts as a valid state with zero days left. Any other
                // TurboActivateException is logged and rethrown. Exceptions of other types are not
                // caught here.
                if (ex is TrialExpiredException)
                {
                    TrialDaysRemaining = 0;
                    TrialHasExpired = TrialDaysRemaining == 0 ? true  : false;
                }
                else
                {
                    Utils.Logger.Instance.Log(ex, true);     //Rethrow 
                    throw ex;
                }

            }
        }

        private void CheckIfGenuine()
        {
            IsGenuineResult result = TurboActivate.IsGenuine(DaysBetweenChecks, GracePeriodLength, true, false);
            // InternetError counts as genuine, so failing to reach the server does not cost the
            // install its activation. NotGenuine and NotGenuineInVM do not count as genuine.
            HasGenuineActivation = (result == IsGenuineResult.Genuine || result == IsGenuineResult.GenuineFeaturesChanged || result == IsGenuineResult.InternetError);

            // --- if it is not genuine but is activated, it means that the product key is activated but was found to be tampered with 
            bool IsProductActivated = TurboActivate.IsActivated();
            // A key that is activated but not genuine needs reactivation. Nothing in this class
            // resets the flag, so once set it stays true for this instance. IsActivated needs both
            // a genuine result and library activation; for example, InternetError with an
            // activated key gives true.
            if (!HasGenuineActivation && IsProductActivated)
            {
                ReactivationIsRequired = true;
            }
            // ---           
            IsActivated = HasGenuineActivation & TurboActivate.IsActivated();
        }

        public Claim LoadClaims()
        {
            // Activation takes precedence over trial. If neither holds, the error is logged and
            // null is returned, so callers must handle a null claim.
            if (IsActivated)
            {
                _claim = this.CreateClaim();

            }
            else if (IsTrial)
            {
                _claim = this.CreateTrialClaim();
            }
            else 
            {
                Utils.Logger.Instance.Log("Could not load licence claims", Utils.Logger.Severity.ERROR, true);
                _claim = null;
            }
   

            return _claim;
        }

        private Claim CreateTrialClaim()
        {
            // Customer fields show the trial label. The expiry date is today plus the remaining
            // days; for example, 10 days left gives today + 10.
            return new Claim()
            {
                CustomerEmail = TrailModeLabel,
                CompanyName = TrailModeLabel,
                CustomerName = TrailModeLabel,
                NumberOfEntitledUsers = NumberOfTrialUsers,
                LicencedEdition = new Edition(TrialEdition),
                LicenceExpireDate = DateTime.Today.AddDays(TrialDaysRemaining),
                IsTrialMode = true,
                NumberOfEntitledServers = NumberOfTrialServers,
                NumberOfDaysRemainingOnTrial = TrialDaysRemaining,
                IsActivated=false,
                TrialHasExpired = TrialHasExpired,
                ReAuthRequired = ReactivationIsRequired
            };
        }

        private Claim CreateClaim()
        {
            // If building the claim throws anything, the result is null, so LoadClaims can return
            // null even when IsActivated is true. Each getter below already catches its own
            // failure and returns a fallback.
            try
            {
            return new Claim()
            {
                CustomerEmail = this.GetEmailAddressFromLicence(),
                CompanyName = this.GetCompanyNameFromLicence(),
                CustomerName = this.GetCustomerNameFromLicence(),
                LicenceExpireDate = this.GetSubscriptionExpireryDateFromLicence(),
                NumberOfEntitledUsers = this.GetNumberOfLicencedUsersFromLicenceFile(),
                LicencedEdition = new Edition(this.GetEditionFromLicenceFile()),
                NumberOfEntitledServers = this.GetNumberOfLicencedServersFromLicenceFile(),
                IsTrialMode = false,
                NumberOfDaysRemainingOnTrial = this.TrialDaysRemaining,
                IsActivated = true,
                TrialHasExpired = this.TrialHasExpired,
                ReAuthRequired = this.ReactivationIsRequired
            };
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Each text getter falls back to "Not available" when the feature value cannot be read.
        /// </summary>
        private string GetEmailAddressFromLicence()
        {
            try
            {
                // --- get the licensee email from the license file.
                return TurboActivate.GetFeatureValue("Email");
            }
            catch 
            {
                return "Not available";
            }
            // ---
        }

        private string GetCompanyNameFromLicence()
        {
            try
            {
                // --- get the company name from the license file.
                return TurboActivate.GetFeatureValue("CompanyName");
                // ---
            }
            catch 
            {
                return "Not available";
            }
        
        }

        private string GetCustomerNameFromLicence()
        {
            try
            {
                // --- get the customer name from the license file.
                return TurboActivate.GetFeatureValue("Name");
                // ---
            }
            catch 
            {
                return "Not available";
            }
        }

        private DateTime GetSubscriptionExpireryDateFromLicence()
        {
            try
            {
                // --- get the expire date strong from the license file.
                string expireStr = TurboActivate.GetFeatureValue("Expires");

                // A missing or unparsable Expires value falls back to DateTime.Now, which includes
                // the time of day, unlike the trial claim's Today-based date.
                return DateTime.Parse(expireStr);
            }
            catch 
            {
                return DateTime.Now;
            }
        }

        private int GetNumberOfLicencedUsersFromLicenceFile()
        {
            try
            {
                // --- get the number of users from the license file.
                string numOfUsersStr = TurboActivate.GetFeatureValue("Users");
                // A value that does not fit a 16-bit integer falls back to 1; for example, "40000"
                // or "ten" both give 1.
                return Convert.ToInt16(numOfUsersStr);
                // ---
            }
            catch
            {
                return 1;
            }

        }

        private int GetNumberOfLicencedServersFromLicenceFile()
        {
            try
            {
                // --- get the number of servers from the license file.
                string numOfServersStr = TurboActivate.GetFeatureValue("Servers");
                return Convert.ToInt16(numOfServersStr);
                // ---
            }
            catch
            {
                return 1;
            }

        }

        private int GetEditionFromLicenceFile()
        {
            try
            {
                // --- get the edition from the license file.
                string EditionStr = TurboActivate.GetFeatureValue("Edition");
                // A failed read gives edition 0, which is then passed to the Edition constructor.
                return Convert.ToInt16(EditionStr);
                // ---
            }
            catch 
            {
                return 0;
            }
        }
		
		public void Deactivate(bool shouldRemoveProductKey)
        {
            // This passes through to the library and does not change IsActivated or the other
            // properties.
            TurboActivate.Deactivate(shouldRemoveProductKey);
        }

        public bool Activate(string productKey, out string reason)
        {
            bool success = false;
            reason = String.Empty;
            try
            {
                // === Check if bad activation code
                if (TurboActivate.CheckAndSavePKey(productKey, TA_Flags.TA_SYSTEM))
                {
                    
                    TurboActivate.Activate();
                    // Success comes from the library state after activation. If activation
                    // completes but IsActivated reports false, the method returns false with an
                    // empty reason. TurboActivateException messages go into reason, and other
                    // exceptions propagate.
                    success = TurboActivate.IsActivated();

                }
                else
                {
                    reason = "The activation code is not valid. Please enter a valid activation code and try again";
                }

            }
            catch (TurboActivateException ex)
            {
                reason = ex.Message;
            }
      
            // ---
            return success;
        }

        public bool UpdateProductKey(string productKey, out string reason)
        {
            // The current key is deactivated and removed first. If the new key then fails, the old
            // key is not re-activated here.
            this.Deactivate(true);
            return this.Activate(productKey, out reason);
        }
		
		public string GetProductCode()
        {
            // This reads the IsActivated property, so it returns an empty string until
            // RefreshLicence has confirmed a genuine activation.
            if (this.IsActivated)
            {
                return this.TurboActivate.GetPKey(); 
            }
            else
            {
                return String.Empty;
            }
           
        }
    }




}
