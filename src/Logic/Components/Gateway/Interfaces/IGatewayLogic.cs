namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogic : IDisposable
{
    void ForceReconnect();
}
