/*
 * Cdecl callback that returns the current host-file protection state as a one-byte enum. The
 * struct pairs it with an opaque clientData pointer.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate HostFileProtectionState GetHostFileProtectionStateCallBack(IntPtr clientData);

  public struct GetHostFileProtectionState
  {
    public IntPtr clientData;
    public GetHostFileProtectionStateCallBack callback;
  }
}
