namespace Shared.Client.Logic.Components.Controller.Exceptions;

using Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// A 406 from the controller: the API versions do not fit. Carries the parsed error body.
/// </summary>
public class ControllerApiVersionIncompatibleException : Logic.Exceptions.ApiVersionIncompatibleException
{
    public ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract? notAcceptableError) : base(message, innerException)
    {
        NotAcceptableError = notAcceptableError;
    }

    public NotAcceptableRestErrorContract? NotAcceptableError { get; }
}
