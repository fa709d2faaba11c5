/*
 * Byte-sized item kind that quarantine callbacks receive: file, email or URL.
 */
namespace Dalrotia.Managed.Remediation.Types
{
    public enum QuaType : byte
    {
        File = 0,
        Email = 1,
        Url = 2,
    }
}
