namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Adds no members; catching it by type is its only use.
/// </summary>
public class InvalidDeviceClaimsException : Exception
{
}
