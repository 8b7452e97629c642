namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OtelCollectorEndpoint
{
    public OtelCollectorEndpoint(OtelConfigContract contract)
    {
    }

    public bool IsValid { get; set; }

    public bool IsUpdated(OtelCollectorEndpoint endpoint) => throw new NotImplementedException();
}
