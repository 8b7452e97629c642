namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// No members of its own; callers tell it apart by type.
/// </summary>
public class NoEntitlementException : Exception
{
}
