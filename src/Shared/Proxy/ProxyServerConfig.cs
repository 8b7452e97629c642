/*
 * One proxy endpoint: whether it is used, plus its host and port.
 */
namespace Shared.Proxy;

public class ProxyServerConfig
{
    public bool IsEnabled { get; set; }

    public string Server { get; set; }

    public int Port { get; set; }
}
