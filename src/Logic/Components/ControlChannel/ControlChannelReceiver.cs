/*
 * Carries out the control channel events for one site: gateway and telemetry relays, remedy
 * prompts, token updates, app lists and log requests. Site-bound events first look up the
 * entitlement token for the stored site id, and they return with a warning when there is none.
 * Gateway relays then rewrite the token's gateway list in place and notify the token provider.
 * Remedy prompts go to the remedy consumer with one shared properties object, and token events end
 * in UpdateTokenId. Log collection runs in the background and hands its result to the token
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelReceiver : IControlChannelRemedyEvents
{
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;
    /// <summary>
    /// Created once in the constructor and passed to every ConsumeAsync call, so all remedies from
    /// this receiver share one instance.
    /// </summary>
    private readonly ConsumableProperties _remedyProps;

    public ControlChannelReceiver(
        string siteId,
        string debugName,
        IRemedyConsumer remedyConsumer,
        ITokenProvider tokenProvider,
        ClientAppSource clientAppSource,
        LogPackageHandler logPackageHandler)
    {
        _siteId = siteId;
        _debugName = debugName;
        _remedyConsumer = remedyConsumer;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
        _remedyProps = new();
    }

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Log.Info($"Gateway config relay is received by '{_debugName}'. {gatewayConfigRelay}");

        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (entitlementToken == null)
        {
            Log.Warn(Log.CreateCallerLog(_debugName,
                $"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }

        var siteGateways = entitlementToken.SiteInfo.Gateways;
        // The stored list must hold at least one gateway, because its VPN protocol is reused for
        // the new entries.
        if (siteGateways == null || siteGateways.Count <= 0)
        {
            Log.Warn(Log.CreateCallerLog(_debugName,
                $"No gateways found for site with id '{_siteId}'. Cannot process gateway config relay."));
            return;
        }
        
        // Relayed gateways carry no protocol. For example, if the first stored gateway uses
        // protocol P and three gateways arrive, the list ends with three entries, all set to P.
        var vpnProtocol = siteGateways.First().VpnProtocol;
        var gatewayUpdate = gatewayConfigRelay.Gateways;
        // The list is cleared and refilled rather than replaced, so the entitlement token keeps
        // the same list object.
        siteGateways.Clear();
        siteGateways.AddRange(gatewayUpdate.Select(gateway => new GatewayInfo
        {
            Host = gateway.Hostname,
            Name = gateway.Name,
            VpnProtocol = vpnProtocol,
            Weight = gateway.Weight
        }));
        
        // This is called only after the list is fully rebuilt.
        _tokenProvider.GatewaysUpdated();
    }

    public void HandleOtelConfig(OtelCollectorEndpoint endpoint)
    {
        Log.Info($"Otel config relay is received by '{_debugName}'.");
        Log.Debug($"Endpoint IP: {endpoint}");

        // Invalid endpoints are rejected before the token lookup.
        if (!endpoint.IsValid)
        {
            Log.Warn(Log.CreateCallerLog(_debugName,
                $"Received an invalid otel collector endpoint: {endpoint}"));
            return;
        }

        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (entitlementToken == null)
        {
            Log.Warn(Log.CreateCallerLog(_debugName,
                $"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }

        var siteInfo = entitlementToken.SiteInfo;
        // Whether the stored collector counts as changed is decided inside IsUpdated; this method
        // only logs the outcome.
        if (!siteInfo.OtelCollector.IsUpdated(endpoint))
        {
            Log.Debug($"Otel collector endpoint for site with id '{_siteId}' is unchanged. Nothing more to do.");
            return;
        }
        
        Log.Info($"Otel collector endpoint for site with id '{_siteId}' is updated.");
        Log.Debug($"Endpoint IP: {endpoint}");
    }

    public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
    {
        Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");

        await _remedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
    }

    public async Task HandleOtpAsync(RemedyOtp otp)
    {
        Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");

        await _remedyConsumer.ConsumeAsync(otp, _remedyProps);
    }

    public async Task HandleReasonAsync(RemedyReason reason)
    {
        Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");

        await _remedyConsumer.ConsumeAsync(reason, _remedyProps);
    }

    public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");

        await _remedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"Token revocation for [{tokenRevocation.TokenId ?? "null"}] is received by '{_debugName}'. Will update the token.");

        // Revocation and renewal both end in the same call with the token id and the time left.
        // The revocation reason is not passed on.
        _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info($"Token renewal for [{tokenRenewal.TokenId ?? "null"}] is received by '{_debugName}'. Will update the token.");

        _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        // The id comes from the current claims token, not from the message, and it is null when
        // there is no claims token.
        var tokenId = _tokenProvider.ClaimsToken?.Info.TokenId;
        Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");

        // This uses the overload without a time left, unlike the renewal and revocation handlers.
        _tokenProvider.UpdateTokenId(tokenId);
    }

    public void HandleAppUpdate(AppsContract appsContract)
    {
        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (entitlementToken == null)
        {
            Log.Warn(Log.CreateCallerLog(_debugName,
                $"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }

        var siteInfo = entitlementToken.SiteInfo;
        // The parsed list, built with the site's name, replaces the previous ClientApps value
        // entirely.
        _clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, appsContract);
    }

    public void HandleSendLogs(string id, string hostname)
    {
        Log.Info($"Sends logs received by '{_debugName}'.");

        // This returns at once, so the RPC reply does not wait for the package, and errors inside
        // the task never reach the RPC caller.
        Task.Run(async () =>
        {
            try
            {
                var logsPackagePath = await _logPackageHandler.SaveLogsAsync().ConfigureAwait(false);
                // The package path is handed to the token provider together with this receiver's
                // name and the requester's id and hostname.
                _tokenProvider.SendLogs = (_debugName, id, hostname, logsPackagePath);
            }
            catch (Exception err)
            {
                // A collection failure is only logged, and SendLogs is not assigned.
                Log.Error($"Failed to collect logs. {err}");
            }
        });
    }
}
