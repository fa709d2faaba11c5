/*
 * Int-backed license states, numbered consecutively from Enabled at zero to Blacklisted at seven.
 */
namespace Dalrotia.Managed.Remediation
{
    public enum LicenseStatus : int
    {
        Enabled = 0,
        Disabled = 1,
        Demo = 2,
        Expired = 3,
        InvalidAuthenticodeSignature = 4,
        Invalid = 5,
        Error = 6,
        Blacklisted = 7,
    }
}
