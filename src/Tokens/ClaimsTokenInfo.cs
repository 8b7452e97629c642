namespace Shared.Client.Tokens;

public class ClaimsTokenInfo
{
    public string? TokenId { get; set; }

    public string? DistinguishedName { get; set; }

    public string? Username { get; set; }

    public override string ToString() => $"id: {TokenId}, user: {Username}, distinguished name: {DistinguishedName}";
}
