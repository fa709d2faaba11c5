/*
 * One delegate that takes an event name and its string property map.
 */
using System;
using System.Collections.Generic;

namespace Dalrotia.Managed.Sdk.Callbacks.EventTracking
{
  public class EventTrackerCallbacks
  {
    public Action<string, IDictionary<string, string>> SendEvent;
  }
}
