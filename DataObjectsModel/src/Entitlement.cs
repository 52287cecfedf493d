/*
 * Stores one entitlement row: server and user counts, an authentication string, and an edition and
 * a mode. The edition and mode are typed by the nested enums, whose members number from zero in
 * declaration order.
 */
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class Entitlement
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public int Servers { get; set; }
        public int Users { get; set; }
        public ApplicationEdition Edition { get; set; }
        public ApplicationMode Mode { get; set; }
        public string Authentication { get; set; }

        public enum ApplicationEdition
        {
            Single,
            Home,
            Business
        };

        public enum ApplicationMode
        {
            Trial,
            Full,
            Locked
        }
    }
}
