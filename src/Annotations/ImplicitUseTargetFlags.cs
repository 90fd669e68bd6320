/*
 * Bit flags choosing the symbol, its members, or both (3).
 */
using System;

namespace Dornenor.Annotations
{
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,

        Members = 2,

        WithMembers = Itself | Members
    }
}
