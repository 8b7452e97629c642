/*
 * Wraps each sign-in step in a timed call that logs success or failure at Debug and rethrows any
 * exception unchanged, so telemetry does not alter control flow. One stopwatch spans the whole
 * sign-in: it starts with the Initialize phase, or with the first phase while it is idle, keeps
 * running through later phases and the MFA challenge, and is read and reset when
 * CompleteSigninForConnectionStatus logs the final status.
 */
namespace Shared.Telemetry;

using System.Diagnostics;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

/// <summary>
/// Records the steps of signing in and out of one session in the local log: each controller phase
/// with its duration and outcome, the second factor, and the connection status the sign-in ended in.
/// </summary>
public class SigninTelemetryScope
{
    private readonly string _sessionName;
    /// <summary>
    /// Times the whole sign-in, unlike the per-step stopwatch in RunStepAsync; all phases share it
    /// until it is reset.
    /// </summary>
    private readonly Stopwatch _signinStopwatch = new();

    public SigninTelemetryScope(string sessionName)
    {
        _sessionName = sessionName;
    }

    /// <summary>
    /// Wraps the action so that it returns true, letting both overloads share the generic path.
    /// </summary>
    public async Task RunControllerPhaseAsync(SigninControllerPhase phase, Func<Task> action, Func<Exception, bool>? isExpectedException = null)
        => await RunControllerPhaseAsync(phase, async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, isExpectedException).ConfigureAwait(false);

    public async Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase, Func<Task<T>> action, Func<Exception, bool>? isExpectedException = null)
    {
        // Initialize restarts timing even mid-run, so a repeated sign-in is measured from its new
        // start; any other phase only starts an idle timer, for example an Authorize call with no
        // Initialize before it.
        if (phase == SigninControllerPhase.Initialize || !_signinStopwatch.IsRunning)
        {
            _signinStopwatch.Restart();
        }

        return await RunStepAsync($"controller phase {phase}", action, isExpectedException).ConfigureAwait(false);
    }

    public async Task RunControllerMfaChallengeAsync(Func<Task> action)
        => await RunControllerMfaChallengeAsync(async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);

    public Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action) => RunStepAsync("controller MFA challenge", action, null);

    public void CompleteControllerMfa(SigninResult result) => Log.Info($"[telemetry] {_sessionName}: controller MFA completed: {result}.");

    public void CompleteSigninForConnectionStatus(ConnectionStatus connectionStatus)
    {
        Log.Info($"[telemetry] {_sessionName}: sign-in completed with status {connectionStatus} after {_signinStopwatch.Elapsed.TotalSeconds:0.###}s.");
        // Reset stops the timer and zeroes it, so the next phase starts a fresh measurement.
        _signinStopwatch.Reset();
    }

    public async Task RunSignoutAsync(Func<Task> signout)
        => await RunStepAsync("sign-out", async () =>
        {
            await signout().ConfigureAwait(false);
            return true;
        }, null).ConfigureAwait(false);

    private async Task<T> RunStepAsync<T>(string step, Func<Task<T>> action, Func<Exception, bool>? isExpectedException)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var result = await action().ConfigureAwait(false);
            Log.Debug($"[telemetry] {_sessionName}: {step} succeeded in {stopwatch.Elapsed.TotalSeconds:0.###}s.");
            return result;
        }
        catch (Exception e)
        {
            // The predicate only changes the logged word: a null predicate or a false answer logs
            // "failed", and in either case the bare throw rethrows the exception with its stack
            // trace.
            var outcome = isExpectedException?.Invoke(e) == true ? "ended as expected" : "failed";
            Log.Debug($"[telemetry] {_sessionName}: {step} {outcome} in {stopwatch.Elapsed.TotalSeconds:0.###}s ({e.GetType().Name}).");
            throw;
        }
    }
}
