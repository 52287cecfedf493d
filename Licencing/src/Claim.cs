using System;
using System.Runtime.Serialization;

namespace Licencing
{
    /// <summary>
    /// What the server's licence allows, as LicenceManager reads it; sent to clients over WCF.
    /// </summary>
    [DataContract]
    public class Claim
    {
        [DataMember] public string CustomerEmail { get; set; }
        [DataMember] public string CompanyName { get; set; }
        [DataMember] public string CustomerName { get; set; }
        [DataMember] public int NumberOfEntitledUsers { get; set; }
        [DataMember] public int NumberOfEntitledServers { get; set; }
        [DataMember] public Edition LicencedEdition { get; set; }
        [DataMember] public DateTime LicenceExpireDate { get; set; }
        [DataMember] public uint NumberOfDaysRemainingOnTrial { get; set; }
        [DataMember] public bool IsTrialMode { get; set; }
        [DataMember] public bool IsActivated { get; set; }
        [DataMember] public bool TrialHasExpired { get; set; }
        [DataMember] public bool ReAuthRequired { get; set; }

        public bool IsSingleUserEdition()
        {
            return LicencedEdition != null && LicencedEdition.Value == Edition.Variant.Single;
        }

        public bool IsBusinessEdition()
        {
            return LicencedEdition != null && LicencedEdition.Value == Edition.Variant.Business;
        }

        /// <summary>
        /// Managing users needs more than the single-user edition.
        /// </summary>
        public bool HasAccessToUserModule()
        {
            return LicencedEdition != null && !IsSingleUserEdition();
        }

        /// <summary>
        /// True while the number of users is below the entitled number.
        /// </summary>
        public bool CanAddUser(int numberOfUsers)
        {
            return numberOfUsers < NumberOfEntitledUsers;
        }
    }
}
