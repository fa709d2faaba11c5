/*
 * Sequential structs handed by value to the native updater at creation and at module update.
 * Strings and nested structs appear only as IntPtr fields, so whoever fills a struct must allocate
 * the memory those fields point to and keep it valid for the call.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Update.Native
{
    /// <summary>
    /// The fields run major, minor, revision, build, so code that fills or prints a version must go
    /// by field name rather than by the usual order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Version
    {
        internal uint major;
        internal uint minor;
        internal uint revision;
        internal uint build;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MandatoryInitializeParameters
    {
        internal IntPtr server;
        internal IntPtr downloadDirectory;
        internal IntPtr extractionDirectory;
        internal IntPtr destinationDirectory;
        internal IntPtr sourceDirectory;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OptionalInitializeParameters
    {
        internal IntPtr proxySettings;
        internal uint downloadTimeout;
        internal uint connectTimeout;
    }

    /// <summary>
    /// Each field is a pointer to a callback struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CallbacksInitializeParametersV5
    {
        internal IntPtr logCallbacks;
        internal IntPtr telemetryCallbacks;
        internal IntPtr updateCallbacks;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct UpdateContext
    {
        internal Version version;
        internal IntPtr decisionParams;
        /// <summary>
        /// Counts DecisionParam entries at decisionParams, not bytes.
        /// </summary>
        internal UIntPtr decisionParamsCount;
    }

    /// <summary>
    /// The type takes a pointer-wide slot after the name; a String value holds the address of a
    /// UTF-8 string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DecisionParam
    {
        internal enum Type : int
        {
            Boolean,
            Int64,
            Uint64,
            String
        }

        internal IntPtr name;
        internal Type type;
        /// <summary>
        /// One 64-bit field carries the value for every Type member, so a Uint64 above
        /// long.MaxValue fits only by its bit pattern.
        /// </summary>
        internal long value;
    }
}
