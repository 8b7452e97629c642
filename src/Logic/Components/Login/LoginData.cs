namespace Shared.Client.Logic.Components.Login;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public List<IConsumable> Consumables { get; set; }

    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    public Toggle? ForceKeepMeSignedIn { get; set; }
}
