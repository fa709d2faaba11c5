/*
 * Mutable managed result holding the same five flags as the native RemediationResult struct, with
 * its code typed as RemediationErrorCodes.
 */
namespace Dalrotia.Managed.Remediation
{
    public class RemediationResult
    {
        public RemediationErrorCodes Result { get; set; }

        public bool IsRebootNeeded { get; set; }

        public bool IsRescueMediumNeeded { get; set; }

        public bool ChangedConfiguration { get; set; }

        public bool WasInMalwareTable { get; set; }

        public bool IsRestartOfRemediationAfterRebootNeeded { get; set; }
    }
}
