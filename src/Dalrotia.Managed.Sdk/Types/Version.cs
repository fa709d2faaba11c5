/*
 * Four-part version number as integer fields; revision comes before build in declaration order.
 */
using System;

namespace Dalrotia.Managed.Sdk.Types
{
    public struct Version
    {
        public int major;
        public int minor;
        public int revision;
        public int build;
    }
}
