using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        private Task InternalProcessAsync(Time currentTime) => throw new NotImplementedException();
    }
}
