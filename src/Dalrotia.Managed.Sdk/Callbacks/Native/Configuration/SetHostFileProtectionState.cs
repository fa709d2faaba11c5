/*
 * Cdecl callback that receives a new host-file protection state as a one-byte enum, alongside an
 * opaque clientData pointer; the holder struct pairs the two.
 */
using Dalrotia.Managed.Sdk.Types;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void SetHostFileProtectionStateCallBack(IntPtr clientData, HostFileProtectionState newState);

  public struct SetHostFileProtectionState
  {
    public IntPtr clientData;
    public SetHostFileProtectionStateCallBack callback;
  }
}
