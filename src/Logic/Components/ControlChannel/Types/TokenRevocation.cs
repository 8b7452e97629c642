namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation
{
    public TokenRevocation(string? tokenId, string? reason, int? timeLeft)
    {
    }

    public string? TokenId { get; set; }

    public int? TimeLeft { get; set; }
}
