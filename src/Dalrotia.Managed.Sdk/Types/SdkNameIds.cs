/*
 * Numeric identifiers for the SDK's protection, scanning, update and other components, numbered
 * consecutively from 0 to 11.
 */
namespace Dalrotia.Managed.Sdk.Types
{
    public enum SdkNameIds : uint
    {
        NetProtection = 0,
        RealtimeProtection = 1,
        OndemandScan = 2,
        EndpointProtection = 3,
        Remediation = 4,
        Quarantine = 5,
        BaseScan = 6,
        Core = 7,
        Update = 8,
        Sentry = 9,
        Amsi = 10,
        Firewall = 11
    }
}
