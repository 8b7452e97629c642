namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppContract
{
}
