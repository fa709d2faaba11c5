/*
 * Outcome codes for a finished remediation: zero for success, one for failure.
 */
namespace Dalrotia.Managed.Sdk.Types
{
    public enum RemediationFinishedResult: int
    {
        Success = 0,
        Failed = 1
    }
}
