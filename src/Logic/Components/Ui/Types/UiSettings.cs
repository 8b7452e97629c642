/*
 * Declares a settings type that has no members and no behaviour.
 */
namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettings
    {
    }
}
