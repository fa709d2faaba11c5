/*
 * Bit flags for the updateFlags argument; None, which is zero, is the only member defined.
 */
using System;

namespace Dalrotia.Managed.Update
{
    [Flags]
    public enum UpdateFlags : uint
    {
        None = 0
    }
}
