namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Declares no members; the type is the whole message.
/// </summary>
public class SessionNotFoundException : Exception
{
}
