namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunicationFactory
{
}
