/*
 * Delegates a host assigns for driver remediation and for deleting a protected file. They take
 * managed data and a file name string, and each returns a result enum.
 */
using System;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.ProtectionDriverRemediation
{
  public class ProtectionDriverRemediationCallbacks
  {
    public Func<RemediateMaliciousDriverData, RemediateMaliciousDriverResult> RemediateMaliciousDriver;
    public Func<string, DeleteProtectedResult> DeleteProtected;
  }
}
