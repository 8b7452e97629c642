/*
 * Declares an enum type whose body names no members.
 */
namespace Shared.Client.App.Connection;

public enum UiNavigationType
{
}
