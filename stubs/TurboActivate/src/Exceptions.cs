// Stand-in for the outside licensing library's exception types, as thrown by its licence
// server, which here always refuses. The base type and the other wrapper exceptions are 012's.
namespace Licencing
{
    public class PkeyMaxUsedException : TurboActivateException
    {
        public PkeyMaxUsedException()
            : base("The product key has been used on as many computers as it allows.")
        {
        }
    }

    public class InternetException : TurboActivateException
    {
        public InternetException()
            : base("The licence server could not be reached.")
        {
        }
    }

    public class InvalidProductKeyException : TurboActivateException
    {
        public InvalidProductKeyException()
            : base("The product key is not valid.")
        {
        }
    }

    public class NotActivatedException : TurboActivateException
    {
        public NotActivatedException()
            : base("The product is not activated.")
        {
        }
    }

    public class ProductDetailsException : TurboActivateException
    {
        public ProductDetailsException()
            : base("The product details could not be read.")
        {
        }
    }

    public class InvalidHandleException : TurboActivateException
    {
        public InvalidHandleException()
            : base("The licence handle is not valid.")
        {
        }
    }

    public class DateTimeException : TurboActivateException
    {
        public DateTimeException()
            : base("The system date and time are not trusted.")
        {
        }
    }

    public class PermissionException : TurboActivateException
    {
        public PermissionException()
            : base("There is no permission to write the licence data.")
        {
        }
    }

    public class InvalidFlagsException : TurboActivateException
    {
        public InvalidFlagsException()
            : base("The licence flags are not valid.")
        {
        }
    }

    public class VirtualMachineException : TurboActivateException
    {
        public VirtualMachineException()
            : base("The licence does not allow running in a virtual machine.")
        {
        }
    }

    public class ExtraDataTooLongException : TurboActivateException
    {
        public ExtraDataTooLongException()
            : base("The extra activation data is too long.")
        {
        }
    }

    public class InvalidArgsException : TurboActivateException
    {
        public InvalidArgsException()
            : base("The arguments are not valid.")
        {
        }
    }

    public class NoMoreDeactivationsException : TurboActivateException
    {
        public NoMoreDeactivationsException()
            : base("No deactivations are left for this product key.")
        {
        }
    }

    public class EnableNetworkAdaptersException : TurboActivateException
    {
        public EnableNetworkAdaptersException()
            : base("The network adapters must be enabled.")
        {
        }
    }

    public class AlreadyActivatedException : TurboActivateException
    {
        public AlreadyActivatedException()
            : base("The product is already activated.")
        {
        }
    }

    public class AlreadyVerifiedTrialException : TurboActivateException
    {
        public AlreadyVerifiedTrialException()
            : base("The trial was already verified.")
        {
        }
    }

    public class TrialExpiredException : TurboActivateException
    {
        public TrialExpiredException()
            : base("The trial has expired.")
        {
        }
    }

    public class NoMoreTrialsAllowedException : TurboActivateException
    {
        public NoMoreTrialsAllowedException()
            : base("No more trials are allowed.")
        {
        }
    }

    public class MustSpecifyTrialTypeException : TurboActivateException
    {
        public MustSpecifyTrialTypeException()
            : base("A trial type must be given.")
        {
        }
    }

    public class MustUseTrialException : TurboActivateException
    {
        public MustUseTrialException()
            : base("The trial must be started first.")
        {
        }
    }
}
