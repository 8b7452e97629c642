namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// A prompt of a session: its type tells the UI which prompt to show; the answer runs the handler
/// that raised it. Prompts of one group (remedies that are alternatives) go together; the UI marks
/// the one it shows as active. A prompt opened from another (a PIN for a certificate) leads back
/// to it.
/// </summary>
public class UserAction : IUserAction
{
    private readonly Func<UserAction, UserActionAnswer, Task<bool>> _answerAsync;

    public UserAction(string type, string? text, Func<UserAction, UserActionAnswer, Task<bool>> answerAsync, object? source = null, string? groupId = null)
    {
        Type = type;
        Text = text;
        _answerAsync = answerAsync;
        Source = source;
        GroupId = groupId;
    }

    public string Id { get; } = Guid.NewGuid().ToString();

    public string Type { get; set; }

    public string? Text { get; }

    public ErrorMessage? ErrorMessage { get; set; }

    /// <summary>
    /// What raised it (a consumable or a remedy).
    /// </summary>
    public object? Source { get; }

    public string? GroupId { get; }

    public bool Active { get; set; }

    /// <summary>
    /// The type of the prompt that back returns to.
    /// </summary>
    public string? Previous { get; set; }

    /// <summary>
    /// Becomes the prompt of <paramref name="type"/>, opened from this one: back returns to this one.
    /// </summary>
    public void Open(string type)
    {
        Previous ??= Type;
        Type = type;
    }

    public async Task<bool> AnswerAsync(UserActionAnswer answer)
    {
        ErrorMessage = null;
        try
        {
            return await _answerAsync(this, answer).ConfigureAwait(false);
        }
        catch (Exceptions.ErrorMessageException e)
        {
            ErrorMessage = e.ErrorMessage;
            return false;
        }
    }
}
