namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// What the UI answers a prompt with; Text is the code, password, PIN or reason where one is given.
/// </summary>
public record UserActionAnswer(UserActionAnswerKind Kind, string? Text = null);

public enum UserActionAnswerKind
{
    Confirm,
    Code,
    Password,
    Reason,
    Certificate,
    CertificatePin,
    External,
    Push,
    Fido2,
    Fido2Pin,
    Cancel,
}
