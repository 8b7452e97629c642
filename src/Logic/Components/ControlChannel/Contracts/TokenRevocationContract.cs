namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRevocationContract
{
    public string? Id { get; set; }

    public string? Reason { get; set; }

    public int? TimeLeft { get; set; }
}
