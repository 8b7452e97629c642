/*
 * Values handed over on ready: an automatic-login flag and a stored settings blob.
 */
namespace Shared.Client.Logic.Components.Ui;

public class ReadyParams
{
    public bool AutoLogin { get; set; }

    public string? StoredSettingsBlob { get; set; }
}
