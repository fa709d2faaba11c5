/*
 * Declares sequential structs that pair an opaque client-data pointer with a Cdecl callback, plus
 * a container that nests the path pair before the handle pair. The callback fields are marshalled
 * as function pointers, so each delegate instance must stay reachable for as long as native code
 * may call it.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Remediation.Types;

namespace Dalrotia.Managed.Remediation.Native.Callbacks
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct CopyToQuarantineUsingHandle
    {
        internal IntPtr clientData;
        internal CopyToQuarantineUsingHandleCallback callback;
    }

    /// <summary>
    /// Every argument except the byte-sized QuaType arrives as a raw IntPtr, and the handle version
    /// receives an IntPtr handle where the path version receives a file pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint CopyToQuarantineUsingHandleCallback(
        IntPtr clientData,
        IntPtr groupId,
        IntPtr handle,
        IntPtr malware,
        QuaType type,
        IntPtr engineVersion,
        IntPtr vdfVersion);

    [StructLayout(LayoutKind.Sequential)]
    internal struct CopyToQuarantineUsingPath
    {
        internal IntPtr clientData;
        internal CopyToQuarantineUsingPathCallback callback;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint CopyToQuarantineUsingPathCallback(
        IntPtr clientData,
        IntPtr groupId,
        IntPtr file,
        IntPtr malware,
        QuaType type,
        IntPtr engineVersion,
        IntPtr vdfVersion);

    /// <summary>
    /// Field order fixes the native layout: the path pair comes first, then the handle pair.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct QuarantineCallbacks
    {
        internal CopyToQuarantineUsingPath copyToQuarantineUsingPath;
        internal CopyToQuarantineUsingHandle copyToQuarantineUsingHandle;
    }
}
