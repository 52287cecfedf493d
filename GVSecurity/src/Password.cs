using System;
using System.Security.Cryptography;
using System.Text;

namespace GVSecurity
{
    /// <summary>
    /// A secret held by the program: its text, a form of it that only the same Windows or Unix
    /// user can turn back (Ciphertext, for handing to a helper program), and its PBKDF2 string.
    /// </summary>
    public abstract class SecureItem
    {
        private const int HashIterations = 10000;

        protected SecureItem(string plaintext)
        {
            Plaintext = plaintext;
        }

        public string Plaintext { get; }

        /// <summary>
        /// The text protected for the current user (DPAPI), as Base64.
        /// </summary>
        public string Ciphertext
        {
            get
            {
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Plaintext), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// A PBKDF2 hash of the text. The salt is taken from the text itself, so the same text
        /// always gives the same string: the server compares what clients send with its own
        /// SecurityContext.PasswordHash of the same text.
        /// </summary>
        public string ToPBKDF2_String()
        {
            byte[] salt;
            using (var sha = SHA256.Create())
            {
                salt = sha.ComputeHash(Encoding.UTF8.GetBytes("DorriNor:" + Plaintext));
            }

            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(Plaintext), salt, HashIterations))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }
    }

    /// <summary>
    /// A user password, master key or folder key.
    /// </summary>
    public class Password : SecureItem
    {
        public Password(string plaintext)
            : base(plaintext)
        {
        }

        /// <summary>
        /// isKey marks a generated key (a folder key) rather than a password a person typed.
        /// </summary>
        public Password(string plaintext, bool isKey)
            : base(plaintext)
        {
            IsKey = isKey;
        }

        public bool IsKey { get; }

        /// <summary>
        /// Turns a Ciphertext made by the same user back into a Password; the helper program that
        /// opens files receives the user's password this way.
        /// </summary>
        public static Password FromCiphertext(string ciphertext)
        {
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(ciphertext), null, DataProtectionScope.CurrentUser);
                return new Password(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex)
            {
                throw new SecurityException(SecurityResponse.Type.DecryptionFailed, "The password could not be recovered.", ex);
            }
        }
    }
}
