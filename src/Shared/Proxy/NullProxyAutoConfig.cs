namespace Shared.Proxy;

/// <summary>
/// Stand-in for the OS proxy settings: nothing is read from or written to the machine. It starts
/// with no proxy and keeps the last settings written, in memory.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    private OsProxyConfig _osProxyConfig = new();

    public OsProxyConfig GetOsProxyConfig() => new()
    {
        AutoConfigUrl = _osProxyConfig.AutoConfigUrl,
        IsAutoConfigUrlEnabled = _osProxyConfig.IsAutoConfigUrlEnabled,
        HttpProxy = _osProxyConfig.HttpProxy,
        TotalProxies = _osProxyConfig.TotalProxies,
        ProxyOverride = _osProxyConfig.ProxyOverride,
    };

    public void SetOsProxyConfig(OsProxyConfig osProxyConfig) => _osProxyConfig = osProxyConfig;
}
