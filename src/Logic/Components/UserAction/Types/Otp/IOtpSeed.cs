/*
 * Marker for second-factor seeds; the concrete type chooses which prompt is shown.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public interface IOtpSeed
{
}
