/*
 * Thrown when a TurboFloat key is given where TurboActivate expects one.
 */
namespace Licencing
{
    public class TurboFloatKeyException : TurboActivateException
    {
        public TurboFloatKeyException()
            : base("The product key used is for TurboFloat, not TurboActivate.")
        {
        }
    }
}
