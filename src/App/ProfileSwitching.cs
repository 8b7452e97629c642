/*
 * Two states of a profile switch, held in SwitchingProfileInformation.
 */
namespace Shared.Client.App;

public enum ProfileSwitching
{
    Switching,
    Done,
}
