/*
 * Types that describe a driver remediation request: the driver's registry path, a hash or
 * certificate thumbprint with its algorithm, the action to take, and the outcome codes.
 */
using System;
using System.Collections.Generic;

namespace Dalrotia.Managed.Sdk.Types
{
    public enum RemediateMaliciousDriverHashAlgorithm : uint
    {
        MD5 = 0x8003,
        SHA1 = 0x8004,
        SHA256 = 0x800C,
        SHA384 = 0x800D,
        SHA512 = 0x800E
    }
    public enum RemediateMaliciousDriverHashType : byte
    {
        ImageHash = 0,
        CertificateThumbprint = 1
    }
    /// <summary>
    /// Each action uses a distinct bit value: 1, 2 and 4.
    /// </summary>
    public enum RemediateMaliciousDriverAction : byte
    {
        Block = 1,
        Uninstall = 2,
        Delete = 4,
    }
    public struct RemediateMaliciousDriverData
    {
        public string RegistryPath;
        public IEnumerable<byte> Hash;
        /// <summary>
        /// HashType tells whether the Hash bytes are an image hash or a certificate thumbprint.
        /// </summary>
        public RemediateMaliciousDriverHashType HashType;
        public RemediateMaliciousDriverHashAlgorithm HashAlgorithm;
        public RemediateMaliciousDriverAction Action;
    }
    public enum RemediateMaliciousDriverResult : byte
    {
        Success = 0,
        NeedReboot = 1,
        Failed = 2
    }
}
