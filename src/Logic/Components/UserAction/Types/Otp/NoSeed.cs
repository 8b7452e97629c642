/*
 * Seed used when none could be set up; it carries only an input type.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class NoSeed : IOtpSeed
{
    public NoSeed(string? inputType)
    {
        InputType = inputType;
    }

    public string? InputType { get; }
}
