/*
 * Delegates that receive log entries as severity, component, category and message, plus a filter
 * over the first three of these.
 */
using System;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Callbacks.Logging
{
  public class LogCallbacks
  {
    public Action<LogSeverity, string, string, string> Log;
    public Func<LogSeverity, string, string, bool> ShouldMessageBeLogged;
  }
}
