namespace Shared.Proxy;

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; }

    public bool IsAutoConfigUrlEnabled { get; set; }

    public ProxyServerConfig HttpProxy { get; set; }

    public int TotalProxies { get; set; }

    public string? ProxyOverride { get; set; }

    public Task<string> GetProxyAutoConfigScriptAsync() => throw new NotImplementedException();
}
