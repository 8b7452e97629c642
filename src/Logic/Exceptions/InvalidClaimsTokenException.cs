namespace Shared.Client.Logic.Exceptions;

public class InvalidClaimsTokenException : Exception
{
}
