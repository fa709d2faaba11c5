/*
 * One delegate that receives a remediation result, four flags and three strings, matching the
 * shape of the V2 native signature.
 */
using System;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.Remediation
{
  public class RemediationCallbacks
  {
    public Action<RemediationFinishedResult, bool, bool, bool, bool, string, string, string> RemediationFinished;
  }
}
