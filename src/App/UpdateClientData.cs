namespace Shared.Client.App;

using Shared.Client.Logic.Components.Ui.Types;

public class UpdateClientData
{
    public string? UpdateLink { get; set; }

    public bool IsUpgradableGnomeSoftware { get; set; }

    public bool IsDownloading { get; set; }

    public bool IsClientUpdating { get; set; }

    public bool HasError { get; set; }

    public string? ErrorMessage { get; set; }
}
