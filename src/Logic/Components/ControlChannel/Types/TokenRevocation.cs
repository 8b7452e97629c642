/*
 * Notice that a token is revoked: which one, why, and optionally the time it has left.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation
{
    public TokenRevocation(string? tokenId, string? reason, int? timeLeft)
    {
        TokenId = tokenId;
        Reason = reason;
        TimeLeft = timeLeft;
    }

    public string? TokenId { get; }

    public int? TimeLeft { get; }

    public string? Reason { get; }
}
