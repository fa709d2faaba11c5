/*
 * Sequential structs whose layouts must match the native create and remediate arguments field for
 * field. Pointers and sizes use IntPtr and UIntPtr, so they follow the process bitness. Every bool
 * carries MarshalAs U1, so each is marshalled as a single byte rather than the default 4-byte
 * BOOL.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Remediation.Native
{
    /// <summary>
    /// There are nine raw pointer slots in a fixed order, and their order alone determines which
    /// callback table the native side reads from each slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CallbacksInitializeParameters
    {
        internal IntPtr exclusionListCallbacks;
        internal IntPtr hostFileProtectionCallbacks;
        internal IntPtr nonPersistentAccessControlListCallbacks;
        internal IntPtr logCallbacks;
        internal IntPtr eventTrackerCallbacks;
        internal IntPtr x64BitHandlerCallbacks;
        internal IntPtr quarantineCallbacks;
        internal IntPtr protectionDriverRemediationCallbacks;
        internal IntPtr telemetryCallbacks;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GenericInformation
    {
        internal IntPtr quarantineGroupId;
        internal IntPtr engineVersion;
        internal IntPtr vdfVersion;
        internal IntPtr additionalTelemetryInformationProperties;
        /// <summary>
        /// The size field is pointer-width and is paired with the properties pointer above it.
        /// </summary>
        internal UIntPtr additionalTelemetryInformationPropertiesSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MalwareInformation
    {
        internal IntPtr malwareName;
        internal IntPtr infectedFileHandle;
        internal IntPtr quarantineGroupId;
        internal IntPtr engineVersion;
        internal IntPtr vdfVersion;
        /// <summary>
        /// The three U1 bools sit in consecutive bytes after vdfVersion. On 64-bit, the five
        /// pointers fill offsets 0 to 39, the bools take bytes 40, 41 and 42, and the telemetry
        /// pointer is aligned up to offset 48.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        internal bool quarantineInfectedFileBeforeDeletion;
        [MarshalAs(UnmanagedType.U1)]
        internal bool deleteInfectedFile;
        [MarshalAs(UnmanagedType.U1)]
        internal bool performSystemCleanup;
        internal IntPtr additionalTelemetryInformationProperties;
        internal UIntPtr additionalTelemetryInformationPropertiesSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MandatoryInitializeParameters
    {
        /// <summary>
        /// This is the only mandatory field, held as a raw pointer.
        /// </summary>
        internal IntPtr licenseFilePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OptionalInitializeParameters
    {
        [MarshalAs(UnmanagedType.U1)]
        internal bool enableEnhancedGenericRoutines;

        // ReSharper disable once MemberHidesStaticFromOuterClass
        // ReSharper disable once ConvertToConstant.Global
        // ReSharper disable once FieldCanBeMadeReadOnly.Global
        public IntPtr proxySettings;
    }

    /// <summary>
    /// The uint sits at offset 0 and the five U1 bools at offsets 4 to 8. That gives 9 bytes,
    /// padded to a size of 12 by the uint's 4-byte alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RemediationResult
    {
        internal uint result;
        [MarshalAs(UnmanagedType.U1)]
        internal bool isRebootNeeded;
        [MarshalAs(UnmanagedType.U1)]
        internal bool isRescueMediumNeeded;
        [MarshalAs(UnmanagedType.U1)]
        internal bool changedConfiguration;
        [MarshalAs(UnmanagedType.U1)]
        internal bool wasInMalwareTable;
        [MarshalAs(UnmanagedType.U1)]
        internal bool isRestartOfRemediationAfterRebootNeeded;
    }
}
