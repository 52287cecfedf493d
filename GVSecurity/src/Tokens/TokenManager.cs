using System;
using System.Security.Cryptography;
using System.Text;

namespace GVSecurity.Tokens
{
    /// <summary>
    /// One-time codes sent by email: 32 hex characters holding a nonce, the issue time and an
    /// HMAC-SHA256 signature made with the server's token key (a key file, see
    /// SecurityContext.KeyFromFile). Whether a token was used is kept by the caller's store.
    /// </summary>
    public class TokenManager
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// With bindToUser the token is signed for this UID and user id only.
        /// </summary>
        public string GenerateToken(string uid, int userId, bool bindToUser)
        {
            var nonce = new byte[TokenValidation.NonceLength / 2];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            string body = BitConverter.ToString(nonce).Replace("-", string.Empty)
                + ((long)(DateTime.UtcNow - Epoch).TotalMinutes).ToString("X" + TokenValidation.IssuedLength);
            return body + Sign(body, uid, userId, bindToUser);
        }

        /// <summary>
        /// VALID (UserVerified) for a token signed for this user and issued less than validDays
        /// ago; EXPIRED when older; RejectedNullToken for no token; INVALID otherwise.
        /// </summary>
        public TokenValidationStatus ValidateToken(string uid, int userId, string token, int validDays, bool bindToUser)
        {
            if (string.IsNullOrEmpty(token))
            {
                return TokenValidationStatus.RejectedNullToken;
            }

            token = token.Trim().ToUpperInvariant();
            if (!TokenValidation.TryParse(token, out TokenValidation parts))
            {
                return TokenValidationStatus.INVALID;
            }

            string expected = Sign(token.Substring(0, TokenValidation.NonceLength + TokenValidation.IssuedLength), uid, userId, bindToUser);
            if (expected != parts.Signature)
            {
                return TokenValidationStatus.INVALID;
            }

            DateTime issued = Epoch.AddMinutes(parts.IssuedMinutes);
            return issued.AddDays(validDays) < DateTime.UtcNow ? TokenValidationStatus.EXPIRED : TokenValidationStatus.UserVerified;
        }

        private static string Sign(string body, string uid, int userId, bool bindToUser)
        {
            string message = bindToUser ? body + "|" + uid + "|" + userId : body;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecurityContext.KeyFromFile("Token.key"))))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)))
                    .Replace("-", string.Empty).Substring(0, TokenValidation.SignatureLength);
            }
        }
    }
}
