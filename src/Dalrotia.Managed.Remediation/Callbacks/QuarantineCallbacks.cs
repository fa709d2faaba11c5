/*
 * Holds two managed quarantine handlers, one taking a file path and one a file handle, each
 * returning a numeric status.
 */
using System;
using Dalrotia.Managed.Remediation.Types;
using Microsoft.Win32.SafeHandles;

namespace Dalrotia.Managed.Remediation.Callbacks
{
    public class QuarantineCallbacks
    {
        public Func<string, string, string, QuaType, Version, Version, uint> copyToQuarantineUsingPath;
        public Func<string, SafeFileHandle, string, QuaType, Version, Version, uint> copyToQuarantineUsingHandle;
    }
}
