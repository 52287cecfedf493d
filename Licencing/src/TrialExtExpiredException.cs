/*
 * Thrown when a trial extension has expired; message is fixed.
 */
namespace Licencing
{
    public class TrialExtExpiredException : TurboActivateException
    {
        public TrialExtExpiredException() : base("The trial extension has expired.")
        {

        }
    }
}
