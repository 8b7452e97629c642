/*
 * Multiplexes text-message links over named channels. The owner pushes in each channel's open
 * state and every incoming message, and outgoing messages go through the owner's Sender delegate.
 * Create registers a link. SetOpen changes every link on a channel and raises OnClosed on the
 * links that were open when the channel closes. Deliver passes a message to the open links of its
 * channel. The link list and the open-channel set share one lock, and every event is raised after
 * that lock is released. Disposing a link unregisters it and raises OnClosed.
 */
namespace Shared.Base.Stream;

using Shared.Base.Stream.Interfaces;

/// <summary>
/// Text message links over a message transport that the owner drives: it opens and closes
/// channels, delivers the messages received on them and sends through <see cref="Sender"/>.
/// </summary>
public class TextMessageCommunicationFactory : ITextMessageCommunicationFactory
{
    /// <summary>
    /// Every live link, including several on the same channel. Guarded by locking on this list.
    /// </summary>
    private readonly List<Communication> _communications = new();
    /// <summary>
    /// The channels the owner reported open. It sets the starting state of new links.
    /// </summary>
    private readonly HashSet<string> _openChannels = new();

    /// <summary>Sends a text message on a channel (channel, message).</summary>
    public Func<string, string, Task>? Sender { get; set; }

    public ITextMessageCommunication Create(string channel)
    {
        var communication = new Communication(this, channel);
        lock (_communications)
        {
            // A link made after SetOpen(channel, true) starts open. One made earlier is opened by
            // that call.
            communication.IsOpen = _openChannels.Contains(channel);
            _communications.Add(communication);
        }

        return communication;
    }

    /// <summary>
    /// Marks the channel open or closed; closing ends the links made on it.
    /// </summary>
    public void SetOpen(string channel, bool open)
    {
        List<Communication> closed;
        lock (_communications)
        {
            // Add or Remove returns false when nothing changes. A repeated open or close therefore
            // returns here, raises no events and leaves the links as they are.
            if (open ? !_openChannels.Add(channel) : !_openChannels.Remove(channel))
            {
                return;
            }

            // Only links that were open before the close get OnClosed. Opening a channel closes
            // none.
            closed = open ? new() : _communications.Where(communication => communication.Channel == channel && communication.IsOpen).ToList();
            _communications.Where(communication => communication.Channel == channel).ToList().ForEach(communication => communication.IsOpen = open);
        }

        // Handlers run outside the lock, so they never run while the lock is held.
        closed.ForEach(communication => communication.Close());
    }

    public void Deliver(string channel, string message)
    {
        List<Communication> receivers;
        lock (_communications)
        {
            receivers = _communications.Where(communication => communication.Channel == channel && communication.IsOpen).ToList();
        }

        // The list is a snapshot taken under the lock. A link disposed meanwhile can still get
        // this message.
        receivers.ForEach(communication => communication.Receive(message));
    }

    private void Remove(Communication communication)
    {
        lock (_communications)
        {
            _communications.Remove(communication);
        }
    }

    private sealed class Communication(TextMessageCommunicationFactory factory, string channel) : ITextMessageCommunication
    {
        public event Action<string>? OnMessage;

        public event Action? OnClosed;

        public string Channel { get; } = channel;

        public bool IsOpen { get; set; }

        public async Task SendAsync(string message)
        {
            // Sending fails while the link is closed or before the owner has set a Sender.
            if (!IsOpen || factory.Sender is not { } sender)
            {
                throw new IOException($"The channel '{Channel}' is closed.");
            }

            try
            {
                await sender(Channel, message).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not IOException)
            {
                // Any other failure of the sender is wrapped, so callers only ever see
                // IOException.
                throw new IOException($"Sending on channel '{Channel}' failed: {e.Message}", e);
            }
        }

        public void Receive(string message) => OnMessage?.Invoke(message);

        public void Close() => OnClosed?.Invoke();

        public void Dispose()
        {
            IsOpen = false;
            // The link leaves the list before OnClosed runs, so it gets no further deliveries or
            // state changes.
            factory.Remove(this);
            Close();
        }
    }
}
