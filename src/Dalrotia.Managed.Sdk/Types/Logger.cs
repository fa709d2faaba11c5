/*
 * Wraps a host log delegate and an optional filter, stamping every message with the fixed
 * component name ManagedSdk before filtering and forwarding it. A missing filter is replaced by
 * one that accepts everything. A missing log delegate turns every call into a no-op.
 */
using System;

namespace Dalrotia.Managed.Sdk.Types
{
  internal class Logger
  {
    private readonly Action<LogSeverity, string, string, string> log;
    private readonly Func<LogSeverity, string, string, bool> shouldBeLogged;

    private const string ManagedSdk = "ManagedSdk";

    internal Logger(Action<LogSeverity, string, string, string> log,
      Func<LogSeverity, string, string, bool> shouldBeLogged = null)
    {
      this.log = log;
      this.shouldBeLogged = shouldBeLogged ?? ((severity, component, category) => true);
    }

    /// <summary>
    /// For example, Log(Warning, "Init", "started") forwards (Warning, "ManagedSdk", "Init",
    /// "started") when the filter accepts (Warning, "ManagedSdk", "Init").
    /// </summary>
    internal void Log(LogSeverity severity, string category, string message)
    {
      Log(severity, ManagedSdk, category, message);
    }

    private void Log(LogSeverity severity, string component, string category, string message)
    {
      // Checked first, so the filter is never consulted when there is nowhere to write.
      if (log == null)
      {
        return;
      }

      if (shouldBeLogged == null || shouldBeLogged(severity, component, category))
      {
        log?.Invoke(severity, component, category, message);
      }
    }
  }
}
