namespace Shared.Client.Logic.Components.Controller.Types;

public class OnBoardingRestErrorContract
{
    public bool OtpRequired { get; set; }

    public string? OtpMessage { get; set; }

    public string? Username { get; set; }

    public string? Message { get; set; }
}
