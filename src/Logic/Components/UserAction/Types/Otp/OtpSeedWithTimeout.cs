/*
 * Base of seeds that carry an optional timeout, which only derived classes can set.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public abstract class OtpSeedWithTimeout : IOtpSeed
{
    public int? Timeout { get; protected init; }
}
