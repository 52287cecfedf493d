/*
 * Settings row with a manually assigned Id: an inactivity timeout, an email-validation switch and
 * a master key hash.
 */
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class SystemSettings
    {
        [PrimaryKey] public int Id { get; set; }
        public int InactivityTimeout { get; set; }
        public bool UsersShouldValidateEmailAddress { get; set; }
        public string MasterKeyHash { get; set; }
    }
}
