namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Declares nothing of its own; the type alone tells the failure.
/// </summary>
public class CollectiveFailoverPendingException : Exception
{
}
