namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class PasswordExpirationAction
{
}
