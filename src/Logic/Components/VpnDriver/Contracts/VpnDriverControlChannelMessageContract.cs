namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnDriverControlChannelMessageContract
{
    public string? SiteId { get; set; }

    public object? Message { get; set; }
}
