/*
 * Cdecl callback that, for a process id, returns a 32-bit status code. It writes the command line
 * pointer, its size and a deleter through out parameters, and the deleter signature takes that
 * same pointer and size back.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.X64BitHandler
{
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate UInt32 GetProcessCommandLineCallback(IntPtr clientData, UInt32 pid,
    out IntPtr commandLine, out UInt32 size, out GetProcessCommandLineDeleter deleter);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void GetProcessCommandLineDeleter(IntPtr commandLine, UInt32 size);

  public struct GetProcessCommandLine
  {
    public IntPtr clientData;
    public GetProcessCommandLineCallback callback;
  }
}
