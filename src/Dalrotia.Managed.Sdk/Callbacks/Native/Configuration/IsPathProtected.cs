/*
 * Cdecl predicate over a path. Unlike the other callbacks, it takes a string marshalled by the
 * runtime, and its bool result uses the default four-byte BOOL marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.Configuration
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate bool IsPathProtected(IntPtr clientData, string pathToBeChecked);

  public struct PathProtection
  {
    public IntPtr clientData;
    public IsPathProtected callback;
  }
}
