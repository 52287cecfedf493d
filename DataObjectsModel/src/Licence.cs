/*
 * Links a licensee name and an activation code to one Entitlement row through its foreign-key id.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace DataObjects.Model
{
    public class Licence
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string LicenseeName { get; set; }
        [ForeignKey(typeof(Entitlement))]
        public int Entitlement { get; set; }
        public string ActivationCode { get; set; }
    }
}
