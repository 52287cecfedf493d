using System.Net.Mail;

namespace DorriNor.Common
{
    /// <summary>
    /// Just a static helper function for email
    /// </summary>
    public static class Email
    {
        /// <summary>
        /// Checks to see if an email address is valid
        /// </summary>
        /// <param name="email">The email address</param>
        /// <returns>bool</returns>
        public static bool IsValidEmail(string email)
        {
            try
            {
                var e = new MailAddress(email);

                return e.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
