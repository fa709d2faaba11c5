/*
 * Binds update.dll exports to typed Cdecl delegates through the shared FunctionLoader and declares
 * those delegates' native signatures. UpdateCreateV6 hands back an object pointer through its out
 * parameter; that pointer is the first argument of each UpdateModule version and of
 * UpdateGetLastUpdatedFiles, and UpdateDestroyV2 receives the caller's variable that holds it. The
 * four UpdateModule delegates differ only in what they take: V2 has no current version, V3 adds
 * one along with an array of decision parameters and a count, V4 adds update flags, and V5
 * replaces the array and count with a context pointer. Each call that returns uint returns a code
 * numbered as in UpdateErrorCodes.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Update.Native;
using Dalrotia.Managed.Sdk.Loader;

namespace Dalrotia.Managed.Update.Loader
{
    internal class UpdateFunctionLoader
    {
        /// <summary>
        /// Every entry point comes from update.dll; the export name carries its version suffix, so
        /// the name and the delegate signature must change together.
        /// </summary>
        private static Delegate LoadUpdateFunction<T1>(FunctionLoader loader, string functionName) =>
            loader.LoadFunction<T1>("update.dll", functionName);

        /// <summary>
        /// Each factory passes the same delegate type as T1 and as the cast target, so the loader's
        /// Delegate comes back already typed; a new export needs a factory of the same shape.
        /// </summary>
        internal static UpdateCreateV6Delegate UpdateCreateV6Func(FunctionLoader loader) =>
            (UpdateCreateV6Delegate)LoadUpdateFunction<UpdateCreateV6Delegate>(loader, "UpdateCreateV6");

        internal static UpdateDestroyV2Delegate UpdateDestroyV2Func(FunctionLoader loader) =>
            (UpdateDestroyV2Delegate)LoadUpdateFunction<UpdateDestroyV2Delegate>(loader, "UpdateDestroyV2");

        internal static UpdateModuleV5Delegate UpdateModuleV5Func(FunctionLoader loader) =>
            (UpdateModuleV5Delegate)LoadUpdateFunction<UpdateModuleV5Delegate>(loader, "UpdateModuleV5");

        internal static UpdateModuleV4Delegate UpdateModuleV4Func(FunctionLoader loader) =>
            (UpdateModuleV4Delegate)LoadUpdateFunction<UpdateModuleV4Delegate>(loader, "UpdateModuleV4");

        internal static UpdateModuleV3Delegate UpdateModuleV3Func(FunctionLoader loader) =>
            (UpdateModuleV3Delegate)LoadUpdateFunction<UpdateModuleV3Delegate>(loader, "UpdateModuleV3");

        internal static UpdateModuleV2Delegate UpdateModuleV2Func(FunctionLoader loader) =>
            (UpdateModuleV2Delegate)LoadUpdateFunction<UpdateModuleV2Delegate>(loader, "UpdateModuleV2");

        internal static UpdateGetUpdateVersionDelegate GetUpdateVersionFunc(FunctionLoader loader) =>
            (UpdateGetUpdateVersionDelegate)LoadUpdateFunction<UpdateGetUpdateVersionDelegate>(loader, "UpdateGetUpdateVersion");

        internal static UpdateGetLastUpdatedFilesDelegate UpdateGetLastUpdatedFilesFunc(FunctionLoader loader) =>
            (UpdateGetLastUpdatedFilesDelegate)LoadUpdateFunction<UpdateGetLastUpdatedFilesDelegate>(loader, "UpdateGetLastUpdatedFiles");

        /// <summary>
        /// The three parameter structs go by value in the layout of their sequential declarations,
        /// and the created object pointer arrives in outValue.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateCreateV6Delegate(
            Native.Version interfaceVersion,
            Native.MandatoryInitializeParameters mandatory,
            Native.OptionalInitializeParameters optional,
            CallbacksInitializeParametersV5 callbacks,
            out IntPtr outValue);

        /// <summary>
        /// The object pointer is passed by reference, so native code gets the address of the
        /// caller's variable and may overwrite it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void UpdateDestroyV2Delegate(out IntPtr obj);

        /// <summary>
        /// The context points to a Native.UpdateContext.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateModuleV5Delegate(
            IntPtr obj,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string moduleName,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string currentModuleVersion,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string platform,
            IntPtr updateContext,
            [MarshalAs(UnmanagedType.U1)] out bool needReloadOfModule,
            uint updateFlags);

        /// <summary>
        /// Decision parameters travel as a DecisionParam array with its length as a pointer-sized
        /// count; needReloadOfModule is a one-byte bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateModuleV4Delegate(
            IntPtr obj,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string moduleName,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string currentModuleVersion,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string platform,
            DecisionParam[] decisionParams,
            UIntPtr decisionParamsCount,
            [MarshalAs(UnmanagedType.U1)] out bool needReloadOfModule,
            uint updateFlags);

        /// <summary>
        /// Same as V4, minus the trailing updateFlags.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateModuleV3Delegate(
            IntPtr obj,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string moduleName,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string currentModuleVersion,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string platform,
            DecisionParam[] decisionParams,
            UIntPtr decisionParamsCount,
            [MarshalAs(UnmanagedType.U1)] out bool needReloadOfModule);

        /// <summary>
        /// The smallest shape: module name and platform only, with no current version and no
        /// decision parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateModuleV2Delegate(
            IntPtr obj,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string moduleName,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string platform,
            [MarshalAs(UnmanagedType.U1)] out bool needReloadOfModule);

        /// <summary>
        /// Takes no object pointer and fills an Sdk.Types.Version rather than the Native.Version
        /// used at creation.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateGetUpdateVersionDelegate(out Sdk.Types.Version version);

        /// <summary>
        /// The list holds count UTF-8 paths and must be released with the deleter it hands back.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint UpdateGetLastUpdatedFilesDelegate(
            IntPtr obj,
            out IntPtr lastUpdatedFiles,
            out UIntPtr lastUpdatedFilesCount,
            out UpdateStringListDeleterDelegate deleter);

        /// <summary>
        /// Receives the list variable by reference, together with the count returned by
        /// UpdateGetLastUpdatedFiles.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void UpdateStringListDeleterDelegate(out IntPtr list, UIntPtr count);
    }
}
