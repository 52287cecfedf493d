using System;


namespace Licencing
{
    // Activation flag.
    [Flags()]
    public enum TA_Flags : uint
    {
        // system wide limit license
        TA_SYSTEM = 0x01,
        // user wide limit license
        TA_USER = 0x02,
        // not allowed to run in a virtual machine
        TA_DISALLOW_VM = 0x04,
        /// <summary>
        /// LicenceManager combines TA_VERIFIED_TRIAL with TA_SYSTEM for its trial calls.
        /// </summary>
        TA_UNVERIFIED_TRIAL = 0X10,
        TA_VERIFIED_TRIAL = 0x20
    }


}
