namespace Shared.Telemetry;

using Shared.Client.Logic.Components.Ui.Types;

public class SigninTelemetryScope
{
    public Task RunControllerPhaseAsync(SigninControllerPhase phase, Func<Task> action, Func<Exception, bool>? isExpectedException = null) => throw new NotImplementedException();

    public Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase, Func<Task<T>> action, Func<Exception, bool>? isExpectedException = null) => throw new NotImplementedException();

    public Task RunControllerMfaChallengeAsync(Func<Task> action) => throw new NotImplementedException();

    public Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action) => throw new NotImplementedException();

    public void CompleteControllerMfa(SigninResult result) => throw new NotImplementedException();

    public void CompleteSigninForConnectionStatus(ConnectionStatus connectionStatus) => throw new NotImplementedException();

    public Task RunSignoutAsync(Func<Task> signout) => throw new NotImplementedException();
}
