/*
 * Turns the managed callback groups in CallbacksInitializeParameters into callback tables that
 * native code can use, and collects the address of each table in a
 * Native.CallbacksInitializeParameters. The constructor does all the work. A
 * NativeCallbacksCreator is built from the managed log delegates and then produces most groups.
 * The quarantine group comes from GetQuarantineCallbacks. Each table is wrapped in an
 * HGlobalStruct, and that wrapper's Pointer goes into the native parameters, which
 * GetNativeCallbacks returns. Dispose releases the wrappers and the creator.
 */
using System;
using Dalrotia.Managed.Remediation.Native.Callbacks;
using Dalrotia.Managed.Remediation.Types;
using Dalrotia.Managed.Sdk;
using Dalrotia.Managed.Sdk.Callbacks.Native.EventTracking;
using Dalrotia.Managed.Sdk.Callbacks.Native.Logging;
using Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation;
using Dalrotia.Managed.Sdk.Callbacks.Native.TelemetryCallbacks;
using Dalrotia.Managed.Sdk.Callbacks.Native.X64BitHandler;
using Dalrotia.Managed.Sdk.Loader;
using Dalrotia.Managed.Remediation.Native;
using Dalrotia.Managed.Sdk.Callbacks.Native.Configuration;
using Microsoft.Win32.SafeHandles;

namespace Dalrotia.Managed.Remediation
{
    /// <summary>
    /// Owns the HGlobalStruct wrappers and the creator behind every pointer in callbacksNative, so
    /// it must outlive any native use of those pointers.
    /// </summary>
    internal class CallbackCreator : IDisposable
    {
        /// <summary>
        /// Kept as a field so the quarantine lambdas read the managed delegates when native code
        /// invokes them, not when they are built.
        /// </summary>
        private readonly CallbacksInitializeParameters callbacks;
        /// <summary>
        /// Filled field by field in the constructor with one pointer per callback group.
        /// </summary>
        private readonly Native.CallbacksInitializeParameters callbacksNative;
        private NativeCallbacksCreator callbackCreator;
        /// <summary>
        /// One wrapper per callback group. Each is disposed and set to null in Dispose.
        /// </summary>
        private HGlobalStruct<LogCallbacks> logCallbacks;
        private HGlobalStruct<TelemetryCallbacks> telemetryCallbacks;
        private HGlobalStruct<EventTrackerCallbacks> eventTrackerCallbacks;
        private HGlobalStruct<ExclusionListCallbacks> exclusionListCallbacks;
        private HGlobalStruct<NonPersistentAccessControlListCallbacks> nonPersistentAccessControlListCallbacks;
        private HGlobalStruct<HostFileProtectionCallbacks> hostFileProtectionCallbacks;
        private HGlobalStruct<X64BitHandlerCallbacks> x64BitHandlerCallbacks;
        private HGlobalStruct<QuarantineCallbacks> quarantineCallbacks;
        private HGlobalStruct<ProtectionDriverRemediationCallbacks> protectionDriverRemediationCallbacks;

        internal CallbackCreator(CallbacksInitializeParameters callbacks)
        {
            this.callbacks = callbacks;
            // Created before any group so that each following step can store its pointer in it.
            callbacksNative = new();

            // The log delegates go to the creator's constructor rather than to a getter. If
            // callbacks or its logCallbacks is null, both arguments are null through the
            // null-conditional chain. The same holds for every later group.
            callbackCreator = new NativeCallbacksCreator(
                    this.callbacks?.logCallbacks?.Log,
                    this.callbacks?.logCallbacks?.ShouldMessageBeLogged
                );

            // Takes no arguments, because the creator already holds the log delegates passed
            // above.
            logCallbacks = new HGlobalStruct<LogCallbacks>(callbackCreator.GetLogCallbacks());
            callbacksNative.logCallbacks = logCallbacks.Pointer;

            eventTrackerCallbacks = new HGlobalStruct<EventTrackerCallbacks>(
                callbackCreator.GetEventTrackerCallbacks(
                    this.callbacks?.eventTrackerCallbacks?.SendEvent
                    )
                );
            callbacksNative.eventTrackerCallbacks = eventTrackerCallbacks.Pointer;

            exclusionListCallbacks = new HGlobalStruct<ExclusionListCallbacks>(
                callbackCreator.GetExclusionListCallbacks(
                    this.callbacks?.exclusionListCallbacks?.Get,
                    this.callbacks?.exclusionListCallbacks?.Set
                    )
                );
            callbacksNative.exclusionListCallbacks = exclusionListCallbacks.Pointer;

            nonPersistentAccessControlListCallbacks = new HGlobalStruct<NonPersistentAccessControlListCallbacks>(
                callbackCreator.GetNonPersistentAclCallbacks(
                    this.callbacks?.nonPersistentAccessControlListCallbacks?.AddRegistryKey,
                    this.callbacks?.nonPersistentAccessControlListCallbacks?.AddRegistryValue,
                    this.callbacks?.nonPersistentAccessControlListCallbacks?.AddPath
                    )
                );
            callbacksNative.nonPersistentAccessControlListCallbacks = nonPersistentAccessControlListCallbacks.Pointer;

            hostFileProtectionCallbacks = new HGlobalStruct<HostFileProtectionCallbacks>(
                callbackCreator.GetHostFileProtectionCallbacks(
                    this.callbacks?.hostFileProtectionCallbacks?.Get,
                    this.callbacks?.hostFileProtectionCallbacks?.Set
                    )
                );
            callbacksNative.hostFileProtectionCallbacks = hostFileProtectionCallbacks.Pointer;

            // Built here rather than by the creator, because the quarantine callbacks need string
            // and Version conversion before calling the managed delegate.
            quarantineCallbacks = new HGlobalStruct<QuarantineCallbacks>(GetQuarantineCallbacks());
            callbacksNative.quarantineCallbacks = quarantineCallbacks.Pointer;

            protectionDriverRemediationCallbacks = new HGlobalStruct<ProtectionDriverRemediationCallbacks>(
                callbackCreator.GetProtectionDriverRemediationCallbacks(
                    this.callbacks?.protectionDriverRemediationCallbacks?.RemediateMaliciousDriver,
                    this.callbacks?.protectionDriverRemediationCallbacks?.DeleteProtected
                    )
                );
            callbacksNative.protectionDriverRemediationCallbacks = protectionDriverRemediationCallbacks.Pointer;

            x64BitHandlerCallbacks = new HGlobalStruct<X64BitHandlerCallbacks>(
                callbackCreator.GetX64BitHandlerCallbacks(
                    this.callbacks?.x64BitHandlerCallbacks?.TakeOwnership,
                    this.callbacks?.x64BitHandlerCallbacks?.GetProcessCommandLine,
                    this.callbacks?.x64BitHandlerCallbacks?.GetProcessList
                    )
                );
            callbacksNative.x64BitHandlerCallbacks = x64BitHandlerCallbacks.Pointer;

            telemetryCallbacks = new HGlobalStruct<TelemetryCallbacks>(
                callbackCreator.GetTelemetryCallbacks(
                    this.callbacks?.telemetryCallbacks?.ReportError,
                    this.callbacks?.telemetryCallbacks?.ReportErrorNoLogs
                    )
                );
            callbacksNative.telemetryCallbacks = telemetryCallbacks.Pointer;
        }

        /// <summary>
        /// Runs the same release path as an explicit Dispose when the object is finalized without
        /// having been disposed.
        /// </summary>
        ~CallbackCreator()
        {
            Dispose();
        }

        /// <summary>
        /// Each field is disposed through ?. and then set to null, so a second call (for example
        /// Dispose followed by the finalizer) finds only nulls and does nothing. The creator is
        /// released last, after every table it produced.
        /// </summary>
        public void Dispose()
        {
            protectionDriverRemediationCallbacks?.Dispose();
            protectionDriverRemediationCallbacks = null;
            quarantineCallbacks?.Dispose();
            quarantineCallbacks = null;
            x64BitHandlerCallbacks?.Dispose();
            x64BitHandlerCallbacks = null;
            hostFileProtectionCallbacks?.Dispose();
            hostFileProtectionCallbacks = null;
            nonPersistentAccessControlListCallbacks?.Dispose();
            nonPersistentAccessControlListCallbacks = null;
            exclusionListCallbacks?.Dispose();
            exclusionListCallbacks = null;
            eventTrackerCallbacks?.Dispose();
            eventTrackerCallbacks = null;
            logCallbacks?.Dispose();
            logCallbacks = null;
            telemetryCallbacks?.Dispose();
            telemetryCallbacks = null;
            callbackCreator?.Dispose();
            callbackCreator = null;
        }

        /// <summary>
        /// Returns the parameters filled in by the constructor. Their pointers refer to memory
        /// owned by this instance.
        /// </summary>
        internal Native.CallbacksInitializeParameters GetNativeCallbacks()
        {
            return callbacksNative;
        }

        /// <summary>
        /// Each entry starts with a zero clientData and a null callback. The callback is set only
        /// when the matching managed delegate is present, so a missing delegate reaches native code
        /// as a null callback.
        /// </summary>
        internal QuarantineCallbacks GetQuarantineCallbacks()
        {
            var quarantineCallbacksUsingPath = new CopyToQuarantineUsingPath()
            {
                clientData = IntPtr.Zero,
                callback = null,
            };

            if (callbacks?.quarantineCallbacks?.copyToQuarantineUsingPath != null)
            {
                // The native clientData argument is ignored. Every pointer argument is read as a
                // UTF-8 string before the managed delegate is called.
                quarantineCallbacksUsingPath.callback = (clientData, groupId, file, malware, type, engineVersion, vdfVersion) =>
                {
                    var engineVersionStr = Utf8StringConverter.FromUtf8IntPtr(engineVersion);
                    var vdfVersionStr = Utf8StringConverter.FromUtf8IntPtr(vdfVersion);

                    var groupIdStr = Utf8StringConverter.FromUtf8IntPtr(groupId);
                    var fileStr = Utf8StringConverter.FromUtf8IntPtr(file);
                    var malwareStr = Utf8StringConverter.FromUtf8IntPtr(malware);

                    // A null or empty version string becomes new Version(), which is 0.0. A string
                    // such as "8.3.1" is parsed into Version 8.3.1. The delegate's result is
                    // returned unchanged to the native caller.
                    return callbacks.quarantineCallbacks.copyToQuarantineUsingPath.Invoke(
                        groupIdStr,
                        fileStr,
                        malwareStr,
                        type,
                        string.IsNullOrEmpty(engineVersionStr) ? new Version() : new Version(engineVersionStr),
                        string.IsNullOrEmpty(vdfVersionStr) ? new Version() : new Version(vdfVersionStr)
                        );
                };
            }

            // The handle variant follows the same pattern, passing an open file handle instead of
            // a file path.
            var quarantineCallbacksUsingHandle = new CopyToQuarantineUsingHandle()
            {
                clientData = IntPtr.Zero,
                callback = null,
            };

            if (callbacks?.quarantineCallbacks?.copyToQuarantineUsingHandle != null)
            {
                quarantineCallbacksUsingHandle.callback = (clientData, groupId, handle, malware, type, engineVersion, vdfVersion) =>
                {
                    var engineVersionStr = Utf8StringConverter.FromUtf8IntPtr(engineVersion);
                    var vdfVersionStr = Utf8StringConverter.FromUtf8IntPtr(vdfVersion);

                    var groupIdStr = Utf8StringConverter.FromUtf8IntPtr(groupId);
                    var malwareStr = Utf8StringConverter.FromUtf8IntPtr(malware);

                    // The false ownsHandle argument means the SafeFileHandle will not close the
                    // native handle, so the handle stays with the native caller.
                    return callbacks.quarantineCallbacks.copyToQuarantineUsingHandle.Invoke(
                        groupIdStr,
                        new SafeFileHandle(handle, false),
                        malwareStr,
                        type,
                        string.IsNullOrEmpty(engineVersionStr) ? new Version() : new Version(engineVersionStr),
                        string.IsNullOrEmpty(vdfVersionStr) ? new Version() : new Version(vdfVersionStr)
                        );
                };
            }

            // Both entries are always present. Either may carry a null callback.
            return new QuarantineCallbacks()
            {
                copyToQuarantineUsingPath = quarantineCallbacksUsingPath,
                copyToQuarantineUsingHandle = quarantineCallbacksUsingHandle,
            };
        }
    }
}
