/*
 * Host-side parameter bags for creating an updater: the mandatory server and folders, the optional
 * proxy and timeouts, and the callback sets. They hold managed strings and objects, while the
 * structs in Native carry the same values as pointers and numbers.
 */
using Dalrotia.Managed.Sdk.Types;
using Dalrotia.Managed.Sdk.Callbacks.Logging;
using Dalrotia.Managed.Sdk.Callbacks.TelemetryCallbacks;
using Dalrotia.Managed.Update.Callbacks;

namespace Dalrotia.Managed.Update
{
    /// <summary>
    /// Groups the host callback sets; any set not assigned stays null.
    /// </summary>
    public class CallbacksInitializeParameters
    {
        public LogCallbacks LogCallbacks { get; set; }
        public TelemetryCallbacks TelemetryCallbacks { get; set; }
        public ModuleUpdateCallbacks UpdateCallbacks { get; set; }
    }

    public class OptionalInitializeParameters
    {
        public ProxySettings ProxySettings { get; set; } = null;
        /// <summary>
        /// A timeout that is never assigned stays 0, the default for uint.
        /// </summary>
        public uint DownloadTimeout { get; set; }
        public uint ConnectTimeout { get; set; }
    }

    /// <summary>
    /// The five properties appear in the same order as the pointer fields of
    /// Native.MandatoryInitializeParameters.
    /// </summary>
    public class MandatoryInitializeParameters
    {
        public string Server { get; set; }
        public string DownloadDirectory { get; set; }
        public string ExtractionDirectory { get; set; }
        public string DestinationDirectory { get; set; }
        public string SourceDirectory { get; set; }
    }
}
