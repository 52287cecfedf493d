/*
 * Holds a username and a password as plain strings.
 */
namespace Dto
{
    public class Authentication
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
