namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal
{
    public TokenRenewal(string? tokenId, int? timeLeft)
    {
    }

    public string? TokenId { get; set; }

    public int? TimeLeft { get; set; }
}
