namespace Shared.Client.App;

/// <summary>
/// The state of a client update as the UI shows it.
/// </summary>
public class UpdateClientData
{
    public string? UpdateLink { get; set; }

    public bool IsUpgradableGnomeSoftware { get; set; }

    public bool IsDownloading { get; set; }

    public bool IsClientUpdating { get; set; }

    public bool HasError { get; set; }

    public string? ErrorMessage { get; set; }
}
