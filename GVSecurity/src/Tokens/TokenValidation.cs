using System;
using System.Globalization;

namespace GVSecurity.Tokens
{
    /// <summary>
    /// The parts of a token: a random nonce, the issue time and a signature, each as hex.
    /// </summary>
    public class TokenValidation
    {
        internal const int NonceLength = 8;
        internal const int IssuedLength = 8;
        internal const int SignatureLength = 16;

        public string Nonce { get; set; }
        /// <summary>
        /// Whole minutes since 1 January 1970 (UTC).
        /// </summary>
        public long IssuedMinutes { get; set; }
        public string Signature { get; set; }

        /// <summary>
        /// False when the text is not a token of this form.
        /// </summary>
        internal static bool TryParse(string token, out TokenValidation parts)
        {
            parts = null;
            if (token == null || token.Length != NonceLength + IssuedLength + SignatureLength)
            {
                return false;
            }

            if (!long.TryParse(token.Substring(NonceLength, IssuedLength), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long issued))
            {
                return false;
            }

            parts = new TokenValidation
            {
                Nonce = token.Substring(0, NonceLength),
                IssuedMinutes = issued,
                Signature = token.Substring(NonceLength + IssuedLength)
            };
            return true;
        }
    }
}
