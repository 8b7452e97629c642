/*
 * Three client settings from the controller; an unset one stays Toggle.Invalid.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ControllerDefinedClientSettings
{
    public Toggle KeepMeSignedIn { get; set; }

    public Toggle SamlAutoSignIn { get; set; }

    public Toggle AutoStart { get; set; }
}
