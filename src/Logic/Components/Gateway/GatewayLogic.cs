/*
 * When the reconnect retry timer is due, Process makes sure a control channel client exists. It
 * creates one through the factory, or first disposes one that reports Disconnected. It then steps
 * through token actions: log in, send token updates, then send the pending unreachable-site list.
 * Requests are handles kept in fields and polled on later cycles until their result is collected.
 * Token provider and device-claims events only set flags that the next cycle acts on. The
 * exception handlers in Process choose between retrying, refreshing a token and pausing the timer,
 * and Dispose unsubscribes the events and disposes the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// What the next due cycle must send. Login outranks Update because NewTokenArrived never
        /// replaces Login, and Nothing means only the unreachable-site list may be sent.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        private IControlChannelClient? _controlChannelClient;
        private IControlChannelRequestHandler? _loginRequestHandler;
        private IControlChannelRequestHandler? _updateTokensRequestHandler;
        /// <summary>
        /// Starts at Login so the first connected cycle logs in; creating a new channel also resets
        /// it to Login.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;

        /// <summary>
        /// While true, a pending login is held back until HandleClaimsTokenUpdated delivers the
        /// claims token that a refresh asked for.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every accepted token event and cleared when a login or update request is built.
        /// After that request succeeds, it tells whether tokens changed meanwhile, which means
        /// another update is needed.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Marks that the last cycle ended in ClaimsTokenInvalidException. A second one in a row
        /// pauses the reconnect timer, and any cycle that returns without throwing clears it.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        /// <summary>
        /// Null means nothing to send. An empty list is sent at once, while a non-empty one is sent
        /// only after the unreachable-site timer runs out.
        /// </summary>
        private IEnumerable<SiteIdentifier>? _pendingUnreachableSites;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// True while disconnected, while a token action is pending, or while an unreachable-site
        /// list waits to be sent.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;

        /// <summary>
        /// Serializes disposal so the client and both handler fields are cleared together.
        /// </summary>
        private readonly object _controlChannelDisposeLock = new();
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;
        private readonly string _siteId;
        private readonly string _debugName;
        
        public string GatewayName { get; }

        public GatewayLogic(string siteId, string gatewayName, string debugName,
            IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer,
            RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;
            // The event handlers only set flags; the actual work happens in the next Process call
            // that the retry timer lets through.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        private void ChangeTimeoutState(RetryTimer.TimerState state)
        {
            _reconnectRetryTimer.State = state;
        }

        /// <summary>
        /// Only schedules a new login on the current channel, which is kept. Nothing happens until
        /// the retry timer is next due.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites)
        {
            _pendingUnreachableSites = unreachableSites;
            // Each update while the timer runs pushes the send back through ExtendInterval(3.0),
            // so a burst of changes ends in one message carrying the latest list.
            if (_unreachableSiteTimer.State == RetryTimer.TimerState.Running)
            {
                _unreachableSiteTimer.ExtendInterval(3.0);
            }
        }

        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            // Dropping the in-flight update handler makes the next Update cycle build a new
            // request with the latest tokens; the old request's result is never read.
            _updateTokensRequestHandler = null;

            // A pending login is kept, since the login itself carries the current tokens.
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(AuthenticationData? authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken?.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            // Clears the wait that a refresh request set, letting the held-back login go ahead.
            _waitingClaimsTokenUpdate = false;
        }

        /// <summary>
        /// Completes synchronously; it only sets flags and returns a finished task.
        /// </summary>
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                // We must not accept expired entitlement tokens.
                return Task.CompletedTask;
            }
            
            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken? deviceClaimsToken)
        {
            // Device claims are ignored while entitlement tokens are expired or still pending, so
            // no update is scheduled for them.
            var tokenStateInvalid = deviceClaimsToken == null 
                                    || _tokenProvider.EntitlementTokensValidity is TokenValidity.Expired or TokenValidity.Pending;
            if (tokenStateInvalid)
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            DisposeControlChannel();
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
            _waitingClaimsTokenUpdate = false;
            // The events are unsubscribed above, so no later token event can set a new action.
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null)
                {
                    return;
                }
                
                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));

                // The factory is cleaned up before the client is disposed. The handler fields are
                // cleared even when there is no client.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.IsDue(currentTime))
            {
                return;
            }

            try
            {
                // Restarting the timer before the work means the next attempt is measured from
                // this cycle's start, whatever the outcome. Results other than Failed reset the
                // timer to its default below.
                _reconnectRetryTimer.Start(currentTime);

                var result = ProcessInternal(currentTime);

                _invalidClaimsTokenDetected = false;

                if (result != ProcessResult.Failed)
                {
                    _reconnectRetryTimer.ResetToDefault();

                    // Continue and Aborted also reset the timer but leave IsConnected unchanged;
                    // only Success on a connected channel sets it.
                    if (result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }

                    return;
                }
            }
            catch (ClaimsTokenInvalidException exception)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {exception.Message}."));

                if (_invalidClaimsTokenDetected)
                {
                    // We know that the claims token is invalid after updating it recently.
                    // Give up reconnecting until the controller sends a new claims token.
                    ChangeTimeoutState(RetryTimer.TimerState.Paused);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog($"Will try to refresh claims token once."));
                    // But like in the cc-agent case, might be the problem with the specific device
                    // claims token, so try with a new one, for one time...
                    if (_tokenProvider.RefreshClaimsToken(exception.TokenId))
                    {
                        // This runs only when a refresh was started: log in again, but wait for
                        // the new claims token. If RefreshClaimsToken returns false the flag stays
                        // set, so the next invalid claims token pauses the timer.
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException exception)
            {
                // The token identifier is invalid. 
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {exception.Message}. Will try to refresh."));
                // Unlike IOException, this resets the retry interval so the retry after the token
                // change is not delayed.
                _reconnectRetryTimer.ResetToDefault();
                if (_tokenProvider.UpdateTokenId(exception.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException exception)
            {
                // The token identifier is invalid. 
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{exception.Message}."));
                _reconnectRetryTimer.ResetToDefault();
                // The result is ignored and the token action is left as it was, so a pending login
                // or update is retried on the next due cycle.
                _tokenProvider.UpdateTokenId(exception.TokenId);
            }
            catch (ApiVersionIncompatibleException exception)
            {
                // The controller does not accept the API version that this endpoint uses.
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{exception.Message}'."));
                ChangeTimeoutState(RetryTimer.TimerState.Paused);
            }
            catch (SessionNotFoundException)
            {
                // Informational exception, expected in certain cases like when re-enabling the endpoint.
                Log.Warn(_debugName.CreateCallerLog("Session not found."));
                _reconnectRetryTimer.ResetToDefault();
                // A new login goes ahead on the next due cycle without waiting for a new claims
                // token.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException exception)
            {
                // The timer is not reset here, so the next attempt waits for the interval that
                // Start scheduled.
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{exception.Message}'."));
            }
            catch (Exception exception) when (exception is InvalidDeviceClaimsException || exception is OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{exception.Message}'."));
            }

            // Reached by a Failed result and by every caught exception.
            IsConnected = false;
        }

        private ProcessResult ProcessInternal(Time currentTime)
        {
            // Expired tokens fail the cycle before any channel work, so the timer is not reset and
            // IsConnected becomes false.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired
                || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
                // Disposing here lets the block below build a fresh client in the same cycle.
                DisposeControlChannel();
            }

            if (_controlChannelClient == null)
            {
                Log.Info(_debugName.CreateCallerLog("Creating a new connection."));

                try
                {
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException exception)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {exception.Message}."));
                    return ProcessResult.Failed;
                }

                // A new channel has no session, so any old handler is dropped and a full login is
                // required.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(currentTime);
        }

        private ProcessResult ProcessApis(Time currentTime)
        {
            var controlChannelClient = _controlChannelClient;
            
            // While the channel is still connecting this counts as Success, which resets the timer
            // so the connection state is checked again on the default interval.
            if (controlChannelClient == null || controlChannelClient.Connection != Connection.Connected)
            {
                return ProcessResult.Success;
            }

            // Login waits while a requested claims token refresh is outstanding.
            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var result = HandleLoginRequest(controlChannelClient);
                // Continue (still waiting) and Failed return at once, while Success and Aborted
                // both go on to the check below.
                if (result != ProcessResult.Aborted)
                {
                    if (result == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    }

                    if (result != ProcessResult.Success)
                    {
                        return result;
                    }
                    
                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                }

                // Example: a token event fires after BeginLogin. The login succeeds with this flag
                // true, so the action switches to Update and the same cycle sends the newer
                // tokens.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return result;
                }

                _tokenAction = TokenActions.Update;
            }

            if (_tokenAction == TokenActions.Update)
            {
                var result = HandleUpdateTokensRequest(controlChannelClient);
                // Aborted means there was nothing to send, and it falls through to clear the
                // action.
                if (result != ProcessResult.Aborted)
                {
                    if (result == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (result != ProcessResult.Success)
                    {
                        return result;
                    }
                    
                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));
                    
                    // Another token arrived during this update, so the action stays Update (set by
                    // NewTokenArrived) and the next cycle sends again.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }

            // No tokens to update in this cycle.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                // Non-empty lists are delayed: the first cycle starts the timer and returns, and
                // later cycles wait until it is due. An empty list skips the wait.
                if (_pendingUnreachableSites.Any())
                {
                    if (_unreachableSiteTimer.State == RetryTimer.TimerState.Idle)
                    {
                        _unreachableSiteTimer.Start(currentTime);

                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.IsDue(currentTime))
                        return ProcessResult.Success;
                }

                // Materialized once so the log line and the send use the same items.
                var sites = _pendingUnreachableSites.ToList();

                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {sites.Select(s => s.Name).ToQuotedArrayString()}."));
                controlChannelClient.BeginSendUnreachableSites(sites);
                _pendingUnreachableSites = null;
                // Clearing the field and the timer means the next list starts a fresh delay.
                _unreachableSiteTimer.ResetToDefault();
            }

            return ProcessResult.Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            var entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            // Compared with the local clock. With no entitlement token the lifted comparison is
            // false, and login goes on to CreateLoginRequest, which then returns null.
            if (entitlementTokenInfo?.ExpirationTime < System.DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.ResetToDefault();
                // Asking for a new token id aborts this login; ProcessApis then goes on to its
                // incoming-token check.
                _tokenProvider.UpdateTokenId(entitlementTokenInfo.Value.TokenId);
                return ProcessResult.Aborted;
            }

            if (_loginRequestHandler == null)
            {
                _loginRequestHandler = CreateLoginRequest(controlChannelClient);
            }

            // A request that could not be built yet (a token is missing) is tried again next cycle.
            if (_loginRequestHandler == null)
            {
                return ProcessResult.Continue;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // The field is cleared before the result is read, so the next login builds a new
            // request whether this one passed or failed.
            var handler = _loginRequestHandler;
            _loginRequestHandler = null;
            
            if (!handler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private IControlChannelRequestHandler? CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            // Tokens can be null.
            var claimsToken = _tokenProvider.ClaimsToken;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            // A missing device claims or entitlement token makes the login wait:
            // HandleLoginRequest returns Continue each cycle until both exist.
            if (deviceClaimsToken == null)
            {
                Log.Warn("Device claims token is null.");
                return null;
            }
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
            if (entitlementToken == null)
            {
                Log.Warn("Entitlement token is null.");
                return null;
            }

            if (claimsToken == null) // We can not login without claims token.
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));
            // Cleared just before sending, so only tokens that arrive after the request was built
            // count as arriving during it.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
            }

            // Unlike login, a request that cannot be built returns Aborted, which ends the Update
            // action.
            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var handler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            
            if (!handler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private IControlChannelRequestHandler? CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            // Expired claims and entitlement tokens are sent as null, while the device claims
            // token is sent as it is.
            var claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                              ? _tokenProvider.ClaimsToken
                              : null;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired
                                   ? _tokenProvider.GetEntitlementToken(_siteId)
                                   : null;

            // The request is sent when at least one of the three tokens is available.
            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
