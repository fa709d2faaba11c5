/*
 * Two error-report delegates with identical signatures. Each takes an SDK name id, a version, the
 * error text and a string map of extra data.
 */
using System;
using System.Collections.Generic;
using Dalrotia.Managed.Sdk.Types;
using Version = Dalrotia.Managed.Sdk.Types.Version;

namespace Dalrotia.Managed.Sdk.Callbacks.TelemetryCallbacks
{
  public class TelemetryCallbacks
  {
    public Action<SdkNameIds, Version, string, IDictionary<string, string>> ReportError;
    public Action<SdkNameIds, Version, string, IDictionary<string, string>> ReportErrorNoLogs;
  }
}
