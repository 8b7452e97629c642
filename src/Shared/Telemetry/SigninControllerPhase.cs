/*
 * Sign-in phases at the controller; Initialize restarts the overall sign-in timer.
 */
namespace Shared.Telemetry;

public enum SigninControllerPhase
{
    Initialize,
    Authentication,
    Authorize,
    VpnCertificate,
}
