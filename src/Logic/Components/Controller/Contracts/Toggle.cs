/*
 * Invalid is value zero, so an unset Toggle reads Invalid.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public enum Toggle
{
    Invalid,
    Enabled,
    Disabled,
}
