/*
 * Keeps past password strings per user id, one row per stored password.
 */
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class UserPasswordHistory
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public int UserId { get; set; }
        public string Password { get; set; }
    }
}
