/*
 * Base exception for the licensing library; LicenceManager catches this type.
 */
using System;

namespace Licencing
{
    public class TurboActivateException : Exception
    {
        public TurboActivateException(string message)
            : base(message)
        {

        }
    }
}
