namespace Shared.Client.Logic.Components.Controller.Exceptions;

using Shared.Client.Logic.Components.Controller.Contracts.Error;

public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
{
    public ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract? notAcceptableError) : base(message, innerException)
    {
    }
}
