/*
 * Wraps a zero-filled unmanaged memory block allocated with Marshal.AllocHGlobal, freeing it on
 * Dispose or finalization.
 */
using Dalrotia.Managed.Sdk.Loader;
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk
{
    public class HGlobalRaii : IDisposable
    {
        public HGlobalRaii(int size)
        {
            // Size zero skips allocation, leaving Pointer as IntPtr.Zero so Dispose does nothing.
            if (size == 0)
            {
                return;
            }

            Pointer = Marshal.AllocHGlobal(size);

            NativeMethods.RtlZeroMemory(Pointer, (UIntPtr)size);
        }

        ~HGlobalRaii()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (Pointer == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeHGlobal(Pointer);
            // Clearing Pointer makes the finalizer's later Dispose call skip a second free.
            Pointer = IntPtr.Zero;
        }

        public IntPtr Pointer { get; private set; }
    }
}
