/*
 * Seed from a RADIUS challenge: its message, state, timeout and input type. The state is sent back
 * when the answer is validated.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class RadiusChallenge : OtpSeedWithTimeout
{
    public RadiusChallenge(string? responseMessage, string? state, int? timeout, string inputType)
    {
        ResponseMessage = responseMessage;
        State = state;
        Timeout = timeout;
        InputType = inputType;
    }

    /// <summary>
    /// Returns null for null and for any seed that is not a RadiusChallenge.
    /// </summary>
    public static string? OnBoardingState(IOtpSeed? seed) => (seed as RadiusChallenge)?.State;

    public string? ResponseMessage { get; }

    public string? State { get; }

    public string InputType { get; }
}
