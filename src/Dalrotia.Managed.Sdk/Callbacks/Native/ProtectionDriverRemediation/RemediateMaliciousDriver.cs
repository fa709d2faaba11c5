/*
 * Cdecl callback that receives driver remediation data as an untyped pointer, which the receiver
 * must read itself, and returns a result enum.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate RemediateMaliciousDriverResult RemediateMaliciousDriverCallback(
    IntPtr clientData, IntPtr remediateMaliciousDriverData);

  public struct RemediateMaliciousDriver
  {
    public IntPtr clientData;
    public RemediateMaliciousDriverCallback callback;
  }
}
