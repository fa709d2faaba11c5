/*
 * Native shapes of the two module update callbacks. Each callback pairs a clientData pointer with
 * a Cdecl delegate in a sequential struct, and UpdateCallbacks holds pointers to such structs.
 * Every string arrives as an IntPtr, and every list as a pointer plus a pointer-sized count. The
 * managed ModuleUpdateCallbacks signatures take the same values without clientData, with each
 * pointer and count collapsed into one List<FileUpdateInformation>.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Update.Callbacks;

namespace Dalrotia.Managed.Update.Native.Callbacks
{
    /// <summary>
    /// Each file list holds four pointer-wide slots a file: name, local hash, server hash and the
    /// exists flag.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FilesWhichWillBeUpdatedFunc(
        IntPtr clientData,
        IntPtr moduleName,
        IntPtr currentModuleVersion,
        IntPtr platform,
        IntPtr updateVersion,
        IntPtr sourceDirectory,
        IntPtr destinationDirectory,
        IntPtr filesWhichWillBeUpdated,
        UIntPtr filesWhichWillBeUpdatedCount,
        IntPtr filesWhichAreUpToDate,
        UIntPtr filesWhichAreUpToDateCount);

    [StructLayout(LayoutKind.Sequential)]
    internal struct FilesWhichWillBeUpdatedCallback
    {
        internal IntPtr clientData;
        /// <summary>
        /// The delegate field marshals as a function pointer, and that pointer is valid only while
        /// the delegate object stays reachable from managed code.
        /// </summary>
        internal FilesWhichWillBeUpdatedFunc callback;
    }

    /// <summary>
    /// Returns UpdateControl, so 0 continues and 1 aborts at the native boundary.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate UpdateControl PreExchangeFilesFunc(
        IntPtr clientData,
        IntPtr moduleName,
        IntPtr currentModuleVersion,
        IntPtr platform,
        IntPtr updateVersion,
        IntPtr sourceDirectory,
        IntPtr extractionDirectory,
        IntPtr destinationDirectory,
        IntPtr filesWhichWillBeUpdated,
        UIntPtr filesWhichWillBeUpdatedCount,
        IntPtr filesWhichAreUpToDate,
        UIntPtr filesWhichAreUpToDateCount,
        IntPtr signatureFile,
        IntPtr blackListFile,
        IntPtr blackListKey,
        IntPtr signatureFileKey);

    [StructLayout(LayoutKind.Sequential)]
    internal struct PreExchangeFilesCallback
    {
        internal IntPtr clientData;
        internal PreExchangeFilesFunc callback;
    }

    /// <summary>
    /// A zero pointer tells the updater that the callback is absent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct UpdateCallbacks
    {
        internal IntPtr filesWhichWillBeUpdatedCallback;
        internal IntPtr preExchangeFilesCallback;
    }
}
