/*
 * Declares Kernel32 imports for loading a library, resolving an export from it, freeing it,
 * reading the last error and zeroing memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk.Loader
{
    internal class NativeMethods
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure. Setting SetLastError lets Marshal.GetLastWin32Error read
        /// the cause afterwards.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        internal static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// procName uses the default ANSI marshalling, which matches the narrow export names that
        /// GetProcAddress looks up. The call returns IntPtr.Zero when the export is missing.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("Kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        internal static extern uint GetLastError();

        [DllImport("Kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        internal static extern void FreeLibrary(IntPtr hLib);

        /// <summary>
        /// Bound to the RtlZeroMemory export, it fills length bytes at dst with zero. The length is
        /// pointer-sized, like size_t.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        internal static extern void RtlZeroMemory(IntPtr dst, UIntPtr length);
    }
}
