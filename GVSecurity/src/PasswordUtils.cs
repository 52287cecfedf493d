using System.Linq;

namespace GVSecurity
{
    /// <summary>
    /// Rules for passwords and master keys.
    /// </summary>
    public static class PasswordUtils
    {
        public const int MinimumPasswordLength = 8;
        public const int MinimumMasterKeyLength = 12;

        /// <summary>
        /// Result of comparing a password with its repetition. The callers use three sets of
        /// names; each set stands for the same three values.
        /// </summary>
        public enum Status
        {
            Success = 0,
            TooShort,
            NoMatch,
            Short = TooShort,
            InsufficentLength = TooShort,
            Different = NoMatch,
            PasswordsDoNotMatch = NoMatch
        }

        public enum ePasswordStrength
        {
            None = 0,
            Weak,
            Fair,
            Better,
            Strong,
            Best,
            Common,
            Compromised,
            HibpMatch
        }

        private static readonly string[] CommonPasswords =
        {
            "password", "password1", "123456", "12345678", "123456789", "1234567890", "qwerty", "qwertyuiop",
            "letmein", "welcome", "admin", "administrator", "iloveyou", "monkey", "dragon", "football",
            "abc123", "111111", "000000", "passw0rd", "trustno1", "sunshine", "master", "princess"
        };

        public static Status Validate(string password, string repeated)
        {
            if (password != repeated)
            {
                return Status.NoMatch;
            }

            return (password ?? string.Empty).Length < MinimumPasswordLength ? Status.TooShort : Status.Success;
        }

        /// <summary>
        /// Empty gives None and a well-known password Common; otherwise one step for each of
        /// 8, 12 and 16 characters and for each kind of character (lower, upper, digit, other)
        /// beyond the first, from Weak up to Best.
        /// </summary>
        public static ePasswordStrength Strength(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return ePasswordStrength.None;
            }

            if (CommonPasswords.Contains(password.ToLowerInvariant()))
            {
                return ePasswordStrength.Common;
            }

            int kinds = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0)
                + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            int score = (password.Length >= 8 ? 1 : 0) + (password.Length >= 12 ? 1 : 0) + (password.Length >= 16 ? 1 : 0) + kinds - 1;

            if (score < (int)ePasswordStrength.Weak)
            {
                return ePasswordStrength.Weak;
            }

            return score > (int)ePasswordStrength.Best ? ePasswordStrength.Best : (ePasswordStrength)score;
        }

        /// <summary>
        /// As Strength, but a master key shorter than MinimumMasterKeyLength gives None.
        /// </summary>
        public static ePasswordStrength MasterKeyStrength(string masterKey)
        {
            if ((masterKey ?? string.Empty).Length < MinimumMasterKeyLength)
            {
                return ePasswordStrength.None;
            }

            return Strength(masterKey);
        }
    }
}
