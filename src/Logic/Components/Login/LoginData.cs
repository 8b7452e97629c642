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

    /// <summary>
    /// Actions gathered while signing in (password warning, message of the day); they are handed to
    /// the user action logic once signed in.
    /// </summary>
    public List<IConsumable> Consumables { get; } = new();

    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    /// <summary>
    /// The controller's keep-me-signed-in policy; Disabled means no credentials are remembered.
    /// </summary>
    public Toggle? ForceKeepMeSignedIn { get; set; }

    /// <summary>
    /// Whether a certificate's PIN is kept for later proofs (the user's PIN caching setting).
    /// </summary>
    public Func<bool> PinCaching { get; set; } = () => true;
}
