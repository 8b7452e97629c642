namespace Shared.Client.Logic.Factory;

using Shared.Client.Logic.Components.Login;

public class LoginLogicFactory
{
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso) => throw new NotImplementedException();
}
