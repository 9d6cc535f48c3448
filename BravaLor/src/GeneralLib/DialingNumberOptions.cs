/*
 * Combinable option bits: AllowPlusSign | ForceInternationalFormat gives 5.
 */
using System;

namespace BravaLor.GeneralLib
{
    [Flags]
    public enum DialingNumberOptions
    {
        AllowPlusSign = 1,
        AllowInternationalFormatInOwnCountry = 2,
        ForceInternationalFormat = 4
    }
}
