/*
 * Proxy server, port and credentials held as raw pointers for native interop.
 */
using System;

namespace Dalrotia.Managed.Sdk.Types
{
    public struct ProxySettingsNative
    {
        public IntPtr server;     // string
        public uint port;
        public IntPtr userName;   // string
        public IntPtr password;   // string
    }
}
