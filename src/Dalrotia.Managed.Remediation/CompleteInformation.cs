using System;
using System.Collections.Generic;
using Dalrotia.Managed.Sdk.Types;
using Version = System.Version;

namespace Dalrotia.Managed.Remediation
{
    public class GenericInformation
    {
        public string QuarantineGroupId { get; set; } = "";
        public Version EngineVersion { get; set; } = new Version(0, 0, 0, 0);
        public Version VdfVersion { get; set; } = new Version(0, 0, 0, 0);
        public IEnumerable<AdditionalTelemetryInformationProperty> AdditionalTelemetryInformation { get; set; } =
            new List<AdditionalTelemetryInformationProperty>();
    }
    public class MalwareInformation
    {
        public string MalwareName { get; set; } = "";
        /// <summary>
        /// Empty by default, like the same property on GenericInformation.
        /// </summary>
        public string QuarantineGroupId { get; set; } = "";
        /// <summary>
        /// Null by default; the handle is a SafeFileHandle, so the object that owns it is
        /// responsible for disposing it.
        /// </summary>
        public Microsoft.Win32.SafeHandles.SafeFileHandle? InfectedFileHandle { get; set; } = null;
        public Version EngineVersion { get; set; } = new Version(0, 0, 0, 0);
        public Version VdfVersion { get; set; } = new Version(0, 0, 0, 0);


        // Following specifies the actions, which need to be performed during the cleanup
        // Multiple actions are possible

        // Move the infectious file to quarantine. Default: false
        public bool QuarantineInfectedFileBeforeDeletion { get; set; } = false;
        // Do cleaning of the detected file in terms of deletion or repair. Default: false
        public bool DeleteInfectedFile { get; set; } = false;
        // Perform system cleanup actions
        public bool PerformSystemCleanup { get; set; } = false;
        /// <summary>
        /// Starts as an empty list rather than null, so it can be enumerated without a null check
        /// even when the host adds nothing.
        /// </summary>
        public IEnumerable<AdditionalTelemetryInformationProperty> AdditionalTelemetryInformation { get; set; } =
            new List<AdditionalTelemetryInformationProperty>();
    }
}
