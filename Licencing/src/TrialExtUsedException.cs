/*
 * Thrown when a trial extension was already used; fixed message.
 */
namespace Licencing
{
    public class TrialExtUsedException : TurboActivateException
    {
        public TrialExtUsedException() : base("The trial extension has already been used.")
        { 
        }
    }
}
