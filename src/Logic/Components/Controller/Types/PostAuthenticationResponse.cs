/*
 * What the controller returns after authenticating: a password warning, null when none comes.
 */
namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.Controller.Contracts;

public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}
