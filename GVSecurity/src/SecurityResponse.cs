using System;

namespace GVSecurity
{
    /// <summary>
    /// Outcome of a security operation. Success, Ok and SuccessAllChecks are one value, so a
    /// result compared with any of them reads the same.
    /// </summary>
    public static class SecurityResponse
    {
        public enum Type
        {
            Success = 0,
            Ok = Success,
            SuccessAllChecks = Success,
            Failed,
            DecryptionFailed,
            BadDataLength
        }
    }

    /// <summary>
    /// Thrown by SecurityContext when a key or cipher cannot be used; Type says why.
    /// </summary>
    public class SecurityException : Exception
    {
        public SecurityException(SecurityResponse.Type type, string message, Exception inner = null)
            : base(message, inner)
        {
            Type = type;
        }

        public SecurityResponse.Type Type { get; }
    }
}
