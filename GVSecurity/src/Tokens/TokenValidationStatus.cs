namespace GVSecurity.Tokens
{
    /// <summary>
    /// Result of checking a token. The server's names and the client's names stand for the same
    /// values: UserVerified is VALID and UserVerifiedUsedToken is USED.
    /// </summary>
    public enum TokenValidationStatus
    {
        VALID = 0,
        USED,
        EXPIRED,
        RejectedNullToken,
        /// <summary>
        /// Malformed, or not issued for this user.
        /// </summary>
        INVALID,
        UserVerified = VALID,
        UserVerifiedUsedToken = USED
    }
}
