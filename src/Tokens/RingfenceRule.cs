namespace Shared.Client.Tokens;

public class RingfenceRule
{
}
