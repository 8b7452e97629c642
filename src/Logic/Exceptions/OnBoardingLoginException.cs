namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Carries no data; the exception type is what callers match.
/// </summary>
public class OnBoardingLoginException : Exception
{
}
