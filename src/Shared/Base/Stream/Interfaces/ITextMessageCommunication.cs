namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A link that carries whole text messages both ways while it is open.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    event Action<string>? OnMessage;

    event Action? OnClosed;

    bool IsOpen { get; }

    /// <summary>Throws an IOException when the message cannot be sent.</summary>
    Task SendAsync(string message);
}
