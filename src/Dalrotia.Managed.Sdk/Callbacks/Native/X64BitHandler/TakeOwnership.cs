/*
 * Cdecl callback that takes an object name pointer and a flag named is64BitKey, which is
 * marshalled as one byte through MarshalAs U1, and returns a 32-bit status code.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.X64BitHandler
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate UInt32 TakeOwnerShipCallback(IntPtr clientData, IntPtr objectName,
    [MarshalAs(UnmanagedType.U1)] bool is64BitKey);

  public struct TakeOwnerShip
  {
    public IntPtr clientData;
    public TakeOwnerShipCallback callback;
  }
}
