/*
 * Groups the inputs for initialization into three plain holders: one with a callback set per
 * service, one with optional settings that carry defaults, and one with the required license file
 * path.
 */
using Dalrotia.Managed.Sdk.Types;

using Dalrotia.Managed.Sdk.Callbacks.Logging;
using Dalrotia.Managed.Sdk.Callbacks.EventTracking;
using Dalrotia.Managed.Sdk.Callbacks.Configuration;
using Dalrotia.Managed.Sdk.Callbacks.X64BitHandler;
using Dalrotia.Managed.Remediation.Callbacks;
using Dalrotia.Managed.Sdk.Callbacks.ProtectionDriverRemediation;
using Dalrotia.Managed.Sdk.Callbacks.TelemetryCallbacks;

namespace Dalrotia.Managed.Remediation
{
    /// <summary>
    /// Each callback set is a public field with no initializer, so any field the caller skips stays
    /// null.
    /// </summary>
    public class CallbacksInitializeParameters
    {
        public ExclusionListCallbacks exclusionListCallbacks;
        public LogCallbacks logCallbacks;
        public EventTrackerCallbacks eventTrackerCallbacks;
        public NonPersistentAccessControlListCallbacks nonPersistentAccessControlListCallbacks;
        public HostFileProtectionCallbacks hostFileProtectionCallbacks;
        public X64BitHandlerCallbacks x64BitHandlerCallbacks;
        public QuarantineCallbacks quarantineCallbacks;
        public ProtectionDriverRemediationCallbacks protectionDriverRemediationCallbacks;
        public TelemetryCallbacks telemetryCallbacks;
    };

    public class OptionalInitializeParameters
    {
        /// <summary>
        /// Stays null unless the caller supplies proxy settings.
        /// </summary>
        public ProxySettings? ProxySettings { get; set; } = null;
        /// <summary>
        /// Defaults to true, so these routines stay on unless a caller sets false.
        /// </summary>
        public bool EnableEnhancedGenericRoutines { get; set; } = true;
    }

    public class MandatoryInitializeParameters
    {
        /// <summary>
        /// Has no default and no check here, so it is null until assigned.
        /// </summary>
        public string LicenseFilePath { get; set; }
    }
}
