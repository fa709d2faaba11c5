/*
 * Sequential layout keeps the fields in declared order, so the struct matches a native process
 * record during marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Types
{
    // This needs to be internal.
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessInformationNative
    {
        internal IntPtr fullPath;
        internal uint processId;
        internal uint parentProcessId;
        internal IntPtr modules;
        internal int modulesSize;
    }
}
