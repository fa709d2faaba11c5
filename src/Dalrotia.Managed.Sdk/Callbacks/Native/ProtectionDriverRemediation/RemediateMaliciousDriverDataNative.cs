/*
 * Sequential layout of driver remediation data: a registry path pointer, a hash buffer with its
 * pointer-sized length, and enums for the hash type, the hash algorithm and the action.
 */
using System;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation
{
  public struct RemediateMaliciousDriverDataNative
  {
    public IntPtr RegistryPath;
    public IntPtr Hash;
    public UIntPtr HashLength;
    public RemediateMaliciousDriverHashType HashType;
    public RemediateMaliciousDriverHashAlgorithm HashAlgorithm;
    public RemediateMaliciousDriverAction Action;
  }
}
