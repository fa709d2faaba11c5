/*
 * Binds named exports of remediation.dll to typed Cdecl delegates through the SDK FunctionLoader.
 * Each accessor loads one export by its exact name and casts the result to its delegate type. The
 * create delegate writes an instance pointer out, and most other delegates take an IntPtr obj
 * first, matching that pointer. Functions that return native strings also hand back a deleter
 * delegate through an out parameter alongside the pointer.
 */
using System;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Remediation.Native;
using Dalrotia.Managed.Sdk.Loader;
using Version = Dalrotia.Managed.Sdk.Types.Version;

namespace Dalrotia.Managed.Remediation.Loader
{
    // ReSharper disable once UnusedType.Global
    internal class RemediationFunctionLoader
    {
        /// <summary>
        /// The library name is fixed here, and T1 selects the delegate type to bind. The result
        /// comes back as a plain Delegate, so each accessor casts it, and a type that does not
        /// match throws InvalidCastException.
        /// </summary>
        private static Delegate LoadRemediationFunction<T1>(FunctionLoader loader, string functionName) =>
            loader.LoadFunction<T1>("remediation.dll", functionName);

        /// <summary>
        /// The export names carry version suffixes such as V4, so each delegate signature below has
        /// to match that exact export.
        /// </summary>
        internal static CreateRemediationDelegate CreateRemediation(FunctionLoader loader) =>
            (CreateRemediationDelegate)LoadRemediationFunction<CreateRemediationDelegate>(loader, "RemediationCreateV4");

        internal static GetRdfVersionDelegate GetRdfVersion(FunctionLoader loader) =>
            (GetRdfVersionDelegate)LoadRemediationFunction<GetRdfVersionDelegate>(loader, "RemediationGetRdfVersion");

        internal static GetRemediationVersionDelegate GetRemediationVersion(FunctionLoader loader) =>
            (GetRemediationVersionDelegate)LoadRemediationFunction<GetRemediationVersionDelegate>(loader, "RemediationGetRemediationVersion");

        internal static GetLicenseStateDelegate GetLicenseState(FunctionLoader loader) =>
            (GetLicenseStateDelegate)LoadRemediationFunction<GetLicenseStateDelegate>(loader, "RemediationGetLicenseState");

        internal static GetLicenseExpirationDateDelegate GetLicenseExpirationDate(FunctionLoader loader) =>
            (GetLicenseExpirationDateDelegate)LoadRemediationFunction<GetLicenseExpirationDateDelegate>(loader, "RemediationGetLicenseExpirationDateV2");

        internal static GetRemediableMalwareNamesDelegate GetRemediableMalwareNames(FunctionLoader loader) =>
            (GetRemediableMalwareNamesDelegate)LoadRemediationFunction<GetRemediableMalwareNamesDelegate>(loader, "RemediationGetRemediableMalwareNamesV2");

        internal static RemediateGenericDelegate RemediateGeneric(FunctionLoader loader) =>
            (RemediateGenericDelegate)LoadRemediationFunction<RemediateGenericDelegate>(loader, "RemediationRemediateGenericV3");

        internal static RemediateMalwareDelegate RemediateMalware(FunctionLoader loader) =>
            (RemediateMalwareDelegate)LoadRemediationFunction<RemediateMalwareDelegate>(loader, "RemediationRemediateMalwareV6");

        internal static DestroyRemediationDelegate DestroyRemediation(FunctionLoader loader) =>
            (DestroyRemediationDelegate)LoadRemediationFunction<DestroyRemediationDelegate>(loader, "RemediationDestroyV2");

        /// <summary>
        /// Cdecl has to match the native calling convention, or the stack is left unbalanced after
        /// each call. The three parameter structs are passed by value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint CreateRemediationDelegate(
            Version interfaceVersion,
            Native.MandatoryInitializeParameters mandatory,
            Native.OptionalInitializeParameters optional,
            Native.CallbacksInitializeParameters callbacks,
            out IntPtr outValue);

        /// <summary>
        /// The pointer is passed by reference, so the callee can overwrite the caller's variable.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DestroyRemediationDelegate(out IntPtr cs);

        /// <summary>
        /// The returned IntPtr is paired with a string deleter, which takes the pointer by
        /// reference.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr GetLicenseExpirationDateDelegate(
            IntPtr obj,
            out RemediationStringDeleterDelegate deleter);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint GetLicenseStateDelegate(IntPtr obj);

        /// <summary>
        /// With no MarshalAs attribute, the bool return is marshalled as a 4-byte Win32 BOOL,
        /// unlike the one-byte U1 bools in the native structs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool GetRdfVersionDelegate(IntPtr obj, out Version rdfVersion);

        /// <summary>
        /// The returned pointer is paired with an element count and a list deleter that takes that
        /// same count back.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr GetRemediableMalwareNamesDelegate(
            IntPtr obj,
            out UIntPtr numberOfElements,
            out RemediationStringListDeleterDelegate deleter);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool GetRemediationVersionDelegate(IntPtr obj, out Version remediationVersion);

        /// <summary>
        /// The ref parameter passes the struct by pointer, and the out RemediationResult is filled
        /// in by the callee.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool RemediateGenericDelegate(
            IntPtr obj,
            ref Native.GenericInformation genericInfo,
            out Native.RemediationResult remediationResult);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool RemediateMalwareDelegate(
            IntPtr obj,
            ref Native.MalwareInformation malwareInfo,
            out Native.RemediationResult remediationResult);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void RemediationStringDeleterDelegate(out IntPtr obj);

        /// <summary>
        /// The count argument has the same UIntPtr type as the numberOfElements value that
        /// GetRemediableMalwareNames writes out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void RemediationStringListDeleterDelegate(out IntPtr obj, UIntPtr numberOfElements);
    }
}
