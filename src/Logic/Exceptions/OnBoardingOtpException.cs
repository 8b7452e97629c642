namespace Shared.Client.Logic.Exceptions;

public class OnBoardingOtpException : Exception
{
    /// <summary>
    /// Both values are set only at creation, through init; either may stay null.
    /// </summary>
    public string? OtpMessage { get; init; }

    public string? Username { get; init; }
}
