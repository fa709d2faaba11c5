/*
 * Proxy server, port and credentials. The strings default to empty and Port defaults to 0.
 */
namespace Dalrotia.Managed.Sdk.Types
{
  public class ProxySettings
  {
    public string Server { get; set; } = "";
    public uint Port { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
  }
}
