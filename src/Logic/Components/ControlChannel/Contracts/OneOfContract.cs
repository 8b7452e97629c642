namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OneOfContract
{
    public string? GroupId { get; set; }

    public string? DisplayName { get; set; }

    public List<OneOfActionContract>? Actions { get; set; }
}
