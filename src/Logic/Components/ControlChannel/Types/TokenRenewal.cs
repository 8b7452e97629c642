/*
 * Notice of a token renewal: which token, and optionally how much time is left.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal
{
    public TokenRenewal(string? tokenId, int? timeLeft)
    {
        TokenId = tokenId;
        TimeLeft = timeLeft;
    }

    public string? TokenId { get; }

    public int? TimeLeft { get; }
}
