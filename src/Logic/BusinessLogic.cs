namespace Shared.Client.Logic;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;

/// <summary>
/// The business loop: idle, then setup until the setup is created, then profile: on each tick the
/// work queued on the setup, then the sessions of the selected profile (none once no profile is
/// selected).
/// </summary>
public class BusinessLogic : IStateLogic
{
    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private BusinessLogicState _state;

    public BusinessLogic(SetupLogic setupLogic, SessionCollectionLogic sessionCollectionLogic)
    {
        _setupLogic = setupLogic;
        _sessionCollectionLogic = sessionCollectionLogic;
        _state = new BusinessIdleState(this);
    }

    /// <summary>
    /// One tick. An exception is logged and does not stop later ticks.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        try
        {
            if (_state is BusinessIdleState)
            {
                await _state.DoTransitionAsync(new SetupState(this)).ConfigureAwait(false);
            }

            await _state.ProcessAsync(currentTime).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Business logic tick failed in state '{_state}': {e}");
        }
    }

    public async Task ProcessSetupAsync(Time currentTime)
    {
        if (await _setupLogic.ProcessAsync(currentTime).ConfigureAwait(false))
        {
            await _state.DoTransitionAsync(new ProfileState(this)).ConfigureAwait(false);
        }
    }

    public async Task ProcessProfileAsync(Time currentTime)
    {
        await _setupLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        await _sessionCollectionLogic.ProcessAsync(currentTime).ConfigureAwait(false);
    }

    public Task DiscardStateAsync(IInternalState internalState) => Task.CompletedTask;

    public Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Business logic state '{_state}' -> '{internalState}'");
        _state = (BusinessLogicState)internalState;
        return Task.CompletedTask;
    }
}
