/*
 * Kinds of client; --client-type picks one, Desktop when absent.
 */
namespace Shared.Client.DeviceClaims;

public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless,
}
