/*
 * Failure reasons reported with the site status; None means no error.
 */
namespace Shared.Vpn;

public enum VpnErrorCode
{
    None,
    GenericError,
    BadClientCertificate,
    BadServerCertificate,
    BadCACertificate,
    ServerNameError,
    CrlMissing,
    CrlCertRevoked,
}
