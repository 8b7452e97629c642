/*
 * Reads and replaces the OS proxy settings as one OsProxyConfig object.
 */
namespace Shared.Proxy;

public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig osProxyConfig);
}
