namespace Shared.Client.Tokens;

/// <summary>
/// The tunnel protocol of a gateway; its lower-case name is what the VPN device uses.
/// </summary>
public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic,
}
