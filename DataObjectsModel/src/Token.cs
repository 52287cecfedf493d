/*
 * Token row for a user id; Type holds an eType number, UserValidation 0 or PasswordReset 1, and
 * Used is a flag.
 */
using SQLite.Net.Attributes;

namespace DataObjects.Model
{
    public class Token
    {
        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public enum eType{
            UserValidation,
            PasswordReset
        };
        public int Type { get; set; }
        public string TheToken { get; set; }
        public bool Used { get; set; }
        public int User { get; set; }
    }
}
