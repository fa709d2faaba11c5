/*
 * Cdecl callback that takes a file name pointer and answers with a one-byte result: success,
 * reboot needed, or failed.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate DeleteProtectedResult DeleteProtectedCallback(IntPtr clientData, IntPtr fileName);

  public struct DeleteProtected
  {
    public IntPtr clientData;
    public DeleteProtectedCallback callback;
  }
}
