namespace GVSecurity
{
    /// <summary>
    /// Answer of the breached-password check: Failure means the password was found in a breach.
    /// </summary>
    public enum PwnedStatus
    {
        Success = 0,
        Failure,
        NoInternetConnection
    }
}
