namespace Shared.Client.Tokens;

public struct EntitlementTokenInfo
{
    public string TokenId { get; set; }

    public DateTime ExpirationTime { get; set; }

    public string AllocatedIpv4 { get; set; }

    public string AllocatedIpv6 { get; set; }
}
