/*
 * Flags for date checks; the only value is TA_HAS_NOT_EXPIRED (0x01).
 */
using System;


namespace Licencing
{
    [Flags()]
    public enum TA_DateCheckFlags : uint
    {
        TA_HAS_NOT_EXPIRED = 0x01
    }



}
