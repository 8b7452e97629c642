/*
 * A SPA name and key pair, both optional.
 */
namespace Shared.Client.Spa;

public class SpaConfig
{
    public string? Name { get; set; }

    public string? Key { get; set; }
}
