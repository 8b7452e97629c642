namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Makes the text message links of named channels (one per site).
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string channel);
}
