using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Callbacks.EventTracking;
using Dalrotia.Managed.Sdk.Callbacks.Logging;
using Dalrotia.Managed.Sdk.Callbacks.TelemetryCallbacks;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Tests
{
    /// <summary>
    /// The host side of the engines: records what reaches its log, event and telemetry callbacks.
    /// </summary>
    internal class Host
    {
        internal List<(LogSeverity Severity, string Module, string Category, string Message)> Logs { get; } = new();
        internal List<(string Name, IDictionary<string, string> Properties)> Events { get; } = new();
        internal List<(SdkNameIds Id, Sdk.Types.Version Version, string Text, IDictionary<string, string> Properties)> Reports { get; } = new();
        internal Func<LogSeverity, string, string, bool> Filter { get; set; }

        internal LogCallbacks LogCallbacks => new()
        {
            Log = (severity, module, category, message) => Logs.Add((severity, module, category, message)),
            ShouldMessageBeLogged = Filter
        };

        internal EventTrackerCallbacks EventTrackerCallbacks => new()
        {
            SendEvent = (name, properties) => Events.Add((name, properties))
        };

        internal TelemetryCallbacks TelemetryCallbacks => new()
        {
            ReportError = (id, version, text, properties) => Reports.Add((id, version, text, properties))
        };

        internal IEnumerable<string> Messages(string module) =>
            Logs.Where(log => log.Module == module).Select(log => log.Message);
    }

    /// <summary>
    /// A folder of the test's own under the system's temp folder, deleted with everything in it.
    /// </summary>
    internal class TempFolder : IDisposable
    {
        internal string Path { get; } = Directory.CreateTempSubdirectory("dalrotia-tests-").FullName;

        internal string Write(string relativePath, string content)
        {
            string path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// Reads a callback table the way the engine does: every callback is a client data pointer
    /// followed by its function pointer.
    /// </summary>
    internal static class Table
    {
        internal static IntPtr Function(IntPtr table, int callback) =>
            Marshal.ReadIntPtr(table, (2 * callback + 1) * IntPtr.Size);

        internal static string[] Strings(IntPtr array, int count) =>
            Enumerable.Range(0, count).Select(i => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(array, i * IntPtr.Size))).ToArray();
    }
}
