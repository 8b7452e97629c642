namespace Shared.Client.Logic.Components.Login;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;

public class LoginLogic
{
    public Task<bool> ProcessAsync(ErrorMessage? logoutErrorMessage, bool removeCredentials, Time currentTime) => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
