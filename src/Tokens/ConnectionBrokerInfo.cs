namespace Shared.Client.Tokens;

public class ConnectionBrokerInfo
{
    public string? Name { get; set; }

    public string? Host { get; set; }
}
