/*
 * The outcome logged by CompleteControllerMfa; Success is its only value.
 */
namespace Shared.Telemetry;

public enum SigninResult
{
    Success,
}
