namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The sign-in prompt of a session. The UI answers it (loginCredentialsAsync, cancelLoginAsync) from
/// its own thread; the session's <see cref="LoginLogic"/> takes the answer on its next tick.
/// </summary>
public class LoginAction : IAction
{
    private readonly object _lock = new();
    private LoginRequest? _request;
    private bool _cancelRequested;

    public LoginAction(string type, string? text)
    {
        Type = type;
        Text = text;
    }

    public string Id { get; } = Guid.NewGuid().ToString();

    public string Type { get; }

    public string? Text { get; }

    public ErrorMessage? ErrorMessage { get; private set; }

    /// <summary>
    /// A sign-in attempt is running; the UI may cancel it.
    /// </summary>
    public bool InProgress { get; internal set; }

    /// <summary>
    /// The user name of remembered credentials that the UI may offer (useStoredCredentials).
    /// </summary>
    public string? StoredUsername { get; internal set; }

    public void SetErrorMessage(ErrorMessage? errorMessage) => ErrorMessage = errorMessage;

    public void RemoveErrorMessage() => ErrorMessage = null;

    /// <summary>
    /// A later answer replaces one not yet taken; the last error is cleared.
    /// </summary>
    public void Submit(LoginRequest request)
    {
        lock (_lock)
        {
            _request = request;
            ErrorMessage = null;
        }
    }

    /// <summary>
    /// Drops an answer not yet taken and asks to abandon a running attempt.
    /// </summary>
    public void Cancel()
    {
        lock (_lock)
        {
            _request = null;
            _cancelRequested = true;
        }
    }

    internal LoginRequest? TakeRequest()
    {
        lock (_lock)
        {
            var request = _request;
            _request = null;
            return request;
        }
    }

    internal bool TakeCancel()
    {
        lock (_lock)
        {
            var cancel = _cancelRequested;
            _cancelRequested = false;
            return cancel;
        }
    }
}
