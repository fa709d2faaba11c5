/*
 * Cdecl callback that receives an event name pointer and a pointer to property entries with a
 * pointer-sized count, rather than managed strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.EventTracking
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void SendEventCallback(IntPtr clientData, IntPtr eventName,
    IntPtr properties,
    UIntPtr propertyCount);


  public struct SendEvent
  {
    public IntPtr clientData;
    public SendEventCallback callback;
  }
}
