namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }

    public bool Force { get; set; }

    public bool Silent { get; set; }

    public List<ProfileContract> Profiles { get; set; }
}
