/*
 * Pairs a profile switch state with a timestamp.
 */
namespace Shared.Client.App;

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }

    public DateTimeOffset Timestamp { get; set; }
}
