/*
 * Wraps one native remediation engine instance behind managed calls. The constructor resolves
 * every native entry point through a FunctionLoader, builds native copies of the license path and
 * optional proxy settings, and passes them with the callback tables to createFunc, which fills the
 * remediation handle. Each query and remediation method checks that handle, marshals its inputs
 * into native structs, calls through a stored delegate and frees whatever native memory it made in
 * a finally block. Dispose, which the finalizer also runs, hands a non-zero handle to destroyFunc
 * and then releases the loader and the callback tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Remediation.Loader;
using Dalrotia.Managed.Remediation.Native;
using Dalrotia.Managed.Remediation.Types;
using Dalrotia.Managed.Sdk;
using Dalrotia.Managed.Sdk.Callbacks.Native.Logging;
using Dalrotia.Managed.Sdk.Callbacks.Native.TelemetryCallbacks;
using Dalrotia.Managed.Sdk.Loader;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Remediation
{
    /// <summary>
    /// Wraps one native remediation instance. Native entry points are resolved at construction.
    /// Every query throws ArgumentException while the native handle is zero, which is the case
    /// after a failed creation.
    /// </summary>
    public class Remediation : IDisposable
    {
        /// <summary>
        /// Native engine handle filled by createFunc. Zero means there is no live engine: queries
        /// then throw and Dispose skips destroyFunc.
        /// </summary>
        private IntPtr remediation;
        /// <summary>
        /// Source of every delegate below. Disposed and set to null in Dispose, so a second Dispose
        /// skips it.
        /// </summary>
        private FunctionLoader loader;
        /// <summary>
        /// Each delegate field is set once in LoadFunctions, and the methods call through them
        /// without a null check.
        /// </summary>
        private RemediationFunctionLoader.CreateRemediationDelegate createFunc;
        private RemediationFunctionLoader.GetRdfVersionDelegate getRdfVersionFunc;
        private RemediationFunctionLoader.GetRemediationVersionDelegate getRemediationVersionFunc;
        private RemediationFunctionLoader.GetLicenseExpirationDateDelegate getLicenseExpirationDateFunc;
        private RemediationFunctionLoader.GetLicenseStateDelegate getLicenseStatusFunc;
        private RemediationFunctionLoader.GetRemediableMalwareNamesDelegate getRemediableMalwareNamesFunc;
        private RemediationFunctionLoader.RemediateGenericDelegate remediateGenericFunc;
        private RemediationFunctionLoader.RemediateMalwareDelegate remediateMalwareFunc;
        private RemediationFunctionLoader.DestroyRemediationDelegate destroyFunc;
        /// <summary>
        /// Owns the native callback tables that createFunc receives. Disposed and cleared in
        /// Dispose after the engine handle has been handed to destroyFunc.
        /// </summary>
        private CallbackCreator callbackCreator;
        /// <summary>
        /// May be null. The loader then receives null log callbacks through the ?. at its
        /// construction.
        /// </summary>
        private readonly CallbacksInitializeParameters callbacks;

        /// <summary>
        /// Work runs in a fixed order: load delegates, build the callback tables, marshal the
        /// parameters, then call createFunc. Any throw leaves the handle at zero for the rest of
        /// the object's life.
        /// </summary>
        public Remediation(
            MandatoryInitializeParameters mandatory,
            OptionalInitializeParameters optional,
            CallbacksInitializeParameters callbacks)
        {
            this.callbacks = callbacks;

            // The loader receives the caller's log callbacks. The functions must be loaded before
            // createFunc is called below.
            loader = new FunctionLoader(this.callbacks?.logCallbacks);
            LoadFunctions();

            // Kept in a field and released only in Dispose, after destroyFunc. The engine keeps
            // the table pointers beyond this constructor.
            callbackCreator = new CallbackCreator(this.callbacks);

            // Every UTF-8 string built for creation goes into nativeStrings. The finally block
            // frees them once createFunc returns or throws.
            var nativeStrings = new NativeStringList();
            // Stays null when no proxy settings are given, so the ?. in finally only frees a block
            // that was actually allocated.
            HGlobalStruct<ProxySettingsNative> proxySettings = null;
            try
            {
                // Each converter is added to nativeStrings as soon as it is created, so one made
                // before a later throw is still freed in finally.
                var licenceFilePathUtf8Value = new Utf8StringConverter(mandatory.LicenseFilePath);
                nativeStrings.List.Add(licenceFilePathUtf8Value);

                // Interface version passed to createFunc is fixed at 5.0.0.0.
                var version = new Sdk.Types.Version()
                {
                    major = 5,
                    minor = 0,
                    revision = 0,
                    build = 0,
                };

                // Holds only a raw pointer into the converter above. That pointer is valid only
                // until the finally block disposes nativeStrings.
                var mandatoryNative = new Native.MandatoryInitializeParameters()
                {
                    licenseFilePath = licenceFilePathUtf8Value.Pointer
                };

                // Without proxy settings the native proxySettings pointer stays IntPtr.Zero.
                if (optional.ProxySettings != null)
                {
                    // Server, user name and password are converted one by one, each added straight
                    // away, so a failure on the password still frees the server and user name
                    // strings.
                    var serverUtf8Value = new Utf8StringConverter(optional.ProxySettings.Server);
                    nativeStrings.List.Add(serverUtf8Value);
                    var userNameUtf8Value = new Utf8StringConverter(optional.ProxySettings.UserName);
                    nativeStrings.List.Add(userNameUtf8Value);
                    var passwordUtf8Value = new Utf8StringConverter(optional.ProxySettings.Password);
                    nativeStrings.List.Add(passwordUtf8Value);

                    // The wrapped struct's Pointer, not the struct itself, is put into
                    // optionalNative. Its memory is released in finally together with the strings
                    // it points to.
                    proxySettings = new HGlobalStruct<ProxySettingsNative>(
                        new ProxySettingsNative()
                        {
                            password = passwordUtf8Value.Pointer,
                            server = serverUtf8Value.Pointer,
                            userName = userNameUtf8Value.Pointer,
                            port = optional.ProxySettings.Port
                        }
                    );
                }

                // Passed by value to createFunc along with the version and mandatory parameters.
                // Its proxySettings field is zero when no proxy was supplied.
                var optionalNative = new Native.OptionalInitializeParameters()
                {
                    enableEnhancedGenericRoutines = optional.EnableEnhancedGenericRoutines,
                    proxySettings = proxySettings != null ? proxySettings.Pointer : IntPtr.Zero
                };

                // On a failure code the handle is reset to zero. The query methods then reject
                // calls and Dispose skips destroyFunc. The exception carries the native code.
                var result = (RemediationErrorCodes)createFunc(version, mandatoryNative, optionalNative,
                    callbackCreator.GetNativeCallbacks(), out remediation);
                if (result != RemediationErrorCodes.REMEDIATION_SUCCESSFUL)
                {
                    // The out parameter may have been written even on failure, so it is cleared
                    // explicitly to keep the zero-handle rule.
                    remediation = IntPtr.Zero;

                    throw new RemediationErrorCodeException(result, "Can't create remediation");
                }
            }
            finally
            {
                nativeStrings.Dispose();
                // Disposed after the strings. Both are freed only once createFunc has returned or
                // thrown.
                proxySettings?.Dispose();
            }
        }

        /// <summary>
        /// If the constructor throws, the finalizer still runs on the partly built object. Dispose
        /// then finds a zero handle and skips destroyFunc. Dispose does not call
        /// GC.SuppressFinalize, so after an explicit Dispose this runs again, and the nulled loader
        /// and callback fields make that pass skip them.
        /// </summary>
        ~Remediation()
        {
            Dispose();
        }

        /// <summary>
        /// Resolves all nine entry points. It must finish before the constructor calls createFunc,
        /// and destroyFunc must be resolved for Dispose to work.
        /// </summary>
        private void LoadFunctions()
        {
            createFunc = RemediationFunctionLoader.CreateRemediation(loader);
            destroyFunc = RemediationFunctionLoader.DestroyRemediation(loader);
            getRdfVersionFunc = RemediationFunctionLoader.GetRdfVersion(loader);
            getRemediationVersionFunc = RemediationFunctionLoader.GetRemediationVersion(loader);
            getLicenseExpirationDateFunc = RemediationFunctionLoader.GetLicenseExpirationDate(loader);
            getLicenseStatusFunc = RemediationFunctionLoader.GetLicenseState(loader);
            remediateGenericFunc = RemediationFunctionLoader.RemediateGeneric(loader);
            remediateMalwareFunc = RemediationFunctionLoader.RemediateMalware(loader);
            getRemediableMalwareNamesFunc = RemediationFunctionLoader.GetRemediableMalwareNames(loader);
        }

        public System.Version GetRemediationVersion()
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            if (getRemediationVersionFunc(remediation, out var version) == false)
                throw new Exception("Can't get remediation version");
            return new System.Version(version.major, version.minor, version.build, version.revision);
        }

        /// <summary>
        /// Same checks and the same field mapping as GetRemediationVersion, applied to the RDF
        /// version query.
        /// </summary>
        public System.Version GetRdfVersion()
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            if (getRdfVersionFunc(remediation, out var version) == false)
                throw new Exception("Can't get RDF version");

            return new System.Version(version.major, version.minor, version.build, version.revision);
        }

        /// <summary>
        /// Returns the parsed DateTime. A zero pointer throws before the parse is tried, and the
        /// deleter runs on both paths.
        /// </summary>
        public DateTime GetLicenseExpirationDate()
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            // The engine returns the string together with a deleter. The finally block calls the
            // deleter even when the pointer is zero or parsing fails.
            var expirationDate = getLicenseExpirationDateFunc(remediation, out var deleter);
            try
            {
                if (expirationDate == IntPtr.Zero)
                    throw new Exception("Can't get license expiration date");
                // Read as ANSI and parsed with DateTime.TryParse under the current culture. Text
                // that cannot be parsed throws, with the text in the message.
                var strDate = Marshal.PtrToStringAnsi(expirationDate);
                if (DateTime.TryParse(strDate, out var result) == false)
                    throw new Exception($"Can't convert {strDate} to datetime");
                return result;
            }
            finally
            {
                deleter(out expirationDate);
            }
        }

        /// <summary>
        /// The raw native value is cast straight to LicenseStatus without validation, so an unknown
        /// value becomes an unnamed enum value instead of an error.
        /// </summary>
        public LicenseStatus GetLicenseStatus()
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            return (LicenseStatus)getLicenseStatusFunc(remediation);
        }

        /// <summary>
        /// Returns a fully materialized list. A zero array pointer throws whatever the size, while
        /// a non-zero pointer with size 0 gives an empty list.
        /// </summary>
        public IEnumerable<string> GetRemediableMalwareNames()
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            // The engine returns an array of size string pointers plus a deleter. Both the array
            // and size go back to the deleter in finally.
            var result = getRemediableMalwareNamesFunc(remediation, out var size, out var deleter);

            try
            {
                if (result == IntPtr.Zero)
                    throw new Exception("Can't get remediable malware names");

                // For example, size 3 gives a three-slot array, and three pointer-sized entries
                // are copied from result.
                var destinationSize = (int)size.ToUInt32();

                // One managed slot per native entry. Marshal.Copy reads exactly destinationSize
                // pointer-sized values starting at result.
                var destination = new IntPtr[destinationSize];
                Marshal.Copy(result, destination, 0, destinationSize);

                // ToList copies every name now, before finally frees the native array. A lazy
                // Select would read the strings after they are released.
                var malwareNames = destination.Select(stringAddress => Marshal.PtrToStringAnsi(stringAddress))
                    .ToList();

                return malwareNames;
            }
            finally
            {
                // Receives the original size, not destinationSize, along with the array pointer.
                deleter(out result, size);
            }
        }

        /// <summary>
        /// A null genericInfo, EngineVersion or VdfVersion throws a NullReferenceException before
        /// any native memory is allocated.
        /// </summary>
        public RemediationResult RemediateGeneric(GenericInformation genericInfo)
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            // The strings and the telemetry property block are freed in finally, only after the
            // native call has returned.
            var nativeStrings = new NativeStringList();
            HGlobalRaii additionalTelemetryInformationProperties = null;
            try
            {
                var engineVersion = new Utf8StringConverter(genericInfo.EngineVersion.ToString());
                nativeStrings.List.Add(engineVersion);
                var vdfVersion = new Utf8StringConverter(genericInfo.VdfVersion.ToString());
                nativeStrings.List.Add(vdfVersion);
                var groupId = new Utf8StringConverter(genericInfo.QuarantineGroupId);
                nativeStrings.List.Add(groupId);
                // The converter adds its own strings to nativeStrings through ref, so they are
                // freed with the rest.
                additionalTelemetryInformationProperties =
                    AdditionalTelemetryInformationPropertyConverter
                        .GetNativeAdditionalTelemetryInformationProperties(
                            genericInfo.AdditionalTelemetryInformation, ref nativeStrings);

                // All pointer fields refer to memory owned by nativeStrings or the telemetry
                // block. The struct is only valid until the finally block runs.
                var genericInformation = new Native.GenericInformation()
                {
                    engineVersion = engineVersion.Pointer,
                    vdfVersion = vdfVersion.Pointer,
                    quarantineGroupId = groupId.Pointer,
                    additionalTelemetryInformationProperties = additionalTelemetryInformationProperties.Pointer,
                    additionalTelemetryInformationPropertiesSize = genericInfo.AdditionalTelemetryInformation == null ? UIntPtr.Zero : (UIntPtr)genericInfo.AdditionalTelemetryInformation.Count()
                };

                // On a true return the native result is passed through unchanged.
                if (remediateGenericFunc(remediation, ref genericInformation, out var remediationResult))
                    return new RemediationResult()
                    {
                        Result = (RemediationErrorCodes)remediationResult.result,
                        IsRebootNeeded = remediationResult.isRebootNeeded,
                        IsRescueMediumNeeded = remediationResult.isRescueMediumNeeded,
                        ChangedConfiguration = remediationResult.changedConfiguration,
                        WasInMalwareTable = remediationResult.wasInMalwareTable,
                        IsRestartOfRemediationAfterRebootNeeded = remediationResult.isRestartOfRemediationAfterRebootNeeded
                    };
                // On a false return a success code is changed to REMEDIATION_UNSUCCESSFUL, so a
                // failed call never reports success. Any other code passes through.
                if (remediationResult.result == (uint)RemediationErrorCodes.REMEDIATION_SUCCESSFUL)
                    remediationResult.result = (uint)RemediationErrorCodes.REMEDIATION_UNSUCCESSFUL;
                return new RemediationResult()
                {
                    Result = (RemediationErrorCodes)remediationResult.result,
                    IsRebootNeeded = remediationResult.isRebootNeeded,
                    IsRescueMediumNeeded = remediationResult.isRescueMediumNeeded,
                    IsRestartOfRemediationAfterRebootNeeded = remediationResult.isRestartOfRemediationAfterRebootNeeded,
                    ChangedConfiguration = remediationResult.changedConfiguration,
                    WasInMalwareTable = remediationResult.wasInMalwareTable
                };
            }
            finally
            {
                // The telemetry block is freed before the strings it may reference. Both are
                // released only after the native call has returned or thrown.
                additionalTelemetryInformationProperties?.Dispose();
                // nativeStrings is passed by ref to the converter, which may reassign it, so ?.
                // tolerates a null.
                nativeStrings?.Dispose();
            }
        }

        /// <summary>
        /// Follows the same marshal, call and free pattern as RemediateGeneric, adding the malware
        /// name, the infected file handle and three action flags.
        /// </summary>
        public RemediationResult RemediateMalware(MalwareInformation malwareInfo)
        {
            if (remediation == IntPtr.Zero)
                throw new ArgumentException("Remediation is not initialized", nameof(remediation));

            var nativeStrings = new NativeStringList();
            HGlobalRaii additionalTelemetryInformationProperties = null;
            try
            {
                var engineVersion = new Utf8StringConverter(malwareInfo.EngineVersion.ToString());
                nativeStrings.List.Add(engineVersion);
                var vdfVersion = new Utf8StringConverter(malwareInfo.VdfVersion.ToString());
                nativeStrings.List.Add(vdfVersion);
                var groupId = new Utf8StringConverter(malwareInfo.QuarantineGroupId);
                nativeStrings.List.Add(groupId);
                // The malware name is the fourth converted string. It is freed with the rest in
                // finally.
                var malwareName = new Utf8StringConverter(malwareInfo.MalwareName);
                nativeStrings.List.Add(malwareName);
                additionalTelemetryInformationProperties =
                    AdditionalTelemetryInformationPropertyConverter
                        .GetNativeAdditionalTelemetryInformationProperties(
                            malwareInfo.AdditionalTelemetryInformation, ref nativeStrings);

                var malwareInformation = new Native.MalwareInformation()
                {
                    malwareName = malwareName.Pointer,
                    infectedFileHandle = malwareInfo.InfectedFileHandle != null ? malwareInfo.InfectedFileHandle.DangerousGetHandle() : IntPtr.Zero,
                    engineVersion = engineVersion.Pointer,
                    vdfVersion = vdfVersion.Pointer,
                    quarantineGroupId = groupId.Pointer,
                    quarantineInfectedFileBeforeDeletion = malwareInfo.QuarantineInfectedFileBeforeDeletion,
                    deleteInfectedFile = malwareInfo.DeleteInfectedFile,
                    performSystemCleanup = malwareInfo.PerformSystemCleanup,
                    additionalTelemetryInformationProperties = additionalTelemetryInformationProperties.Pointer,
                    additionalTelemetryInformationPropertiesSize = malwareInfo.AdditionalTelemetryInformation == null ? UIntPtr.Zero : (UIntPtr)malwareInfo.AdditionalTelemetryInformation.Count()
                };

                // A true return passes the native result code through untouched, including any
                // non-success code.
                if (remediateMalwareFunc(remediation, ref malwareInformation, out var remediationResult))
                    return new RemediationResult()
                    {
                        Result = (RemediationErrorCodes)remediationResult.result,
                        IsRebootNeeded = remediationResult.isRebootNeeded,
                        IsRescueMediumNeeded = remediationResult.isRescueMediumNeeded,
                        IsRestartOfRemediationAfterRebootNeeded = remediationResult.isRestartOfRemediationAfterRebootNeeded,
                        ChangedConfiguration = remediationResult.changedConfiguration,
                        WasInMalwareTable = remediationResult.wasInMalwareTable
                    };
                else
                {
                    // Same rule as RemediateGeneric: a false return never reports
                    // REMEDIATION_SUCCESSFUL.
                    if (remediationResult.result == (uint)RemediationErrorCodes.REMEDIATION_SUCCESSFUL)
                        remediationResult.result = (uint)RemediationErrorCodes.REMEDIATION_UNSUCCESSFUL;
                    // Reached only on a false return. It carries the adjusted code and the native
                    // flag values.
                    return new RemediationResult()
                    {
                        Result = (RemediationErrorCodes)remediationResult.result,
                        IsRebootNeeded = remediationResult.isRebootNeeded,
                        IsRescueMediumNeeded = remediationResult.isRescueMediumNeeded,
                        IsRestartOfRemediationAfterRebootNeeded = remediationResult.isRestartOfRemediationAfterRebootNeeded,
                        ChangedConfiguration = remediationResult.changedConfiguration,
                        WasInMalwareTable = remediationResult.wasInMalwareTable
                    };
                }
            }
            finally
            {
                additionalTelemetryInformationProperties?.Dispose();
                nativeStrings?.Dispose();
            }
        }

        /// <summary>
        /// Destroys the engine before releasing the loader and the callback tables. The loader and
        /// callback fields are cleared, so later calls skip them.
        /// </summary>
        public void Dispose()
        {
            // Only a live handle reaches destroyFunc. It receives the field by out, so whatever
            // the native side writes back becomes the stored handle.
            if (remediation != IntPtr.Zero)
            {
                destroyFunc(out remediation);
            }

            loader?.Dispose();
            loader = null;
            callbackCreator?.Dispose();
            callbackCreator = null;
        }
    }
}
