namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class RelayGatewayContract
{
    public string? Name { get; set; }

    public string? Hostname { get; set; }

    public int Weight { get; set; }
}
