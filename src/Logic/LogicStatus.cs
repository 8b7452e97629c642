/*
 * Two states a logic can be in: idle or working.
 */
namespace Shared.Client.Logic;

public enum LogicStatus
{
    Idle,
    Working,
}
