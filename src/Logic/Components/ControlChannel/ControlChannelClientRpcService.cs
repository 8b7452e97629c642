/*
 * Exposes the client's JSON-RPC endpoints for the control channel. Each handler turns the incoming
 * params into a typed contract, logs it, wraps it in a domain object and hands it to the injected
 * receiver. Most handlers bind the whole params object to one JsonNode and go through
 * ConvertToContract, which turns a null result into an InvalidRequest error. The app-update
 * handler instead binds a dictionary directly. Remedy handlers await the receiver, so their reply
 * waits for it, while the notification handlers call the receiver synchronously.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Utility.Json;
using Log = Shared.Debug.Log;
using RemedyProperties = Shared.Client.Logic.Components.UserAction.Types.RemedyProperties;
using JsonSerializer = System.Text.Json.JsonSerializer;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// The receiver captured by the primary constructor is the only sink for every decoded message, and
/// this class keeps no state of its own.
/// </summary>
public class ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
{
    [JsonRpcMethod("gateway-config-relay",
        UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        // A JSON null params object makes ConvertToContract throw, so the receiver is never called
        // with a missing contract.
        var contract = ConvertToContract<GatewayConfigRelayContract>(node);
        Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
        receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
    }

    [JsonRpcMethod("otel-config",
        UseSingleObjectParameterDeserialization = true)]
    public void OtelConfig(JsonNode node)
    {
        var contract = ConvertToContract<OtelConfigContract>(node);
        Log.Debug($"Received otel config relay for collector ipv4 '{contract.CollectorIpv4}', ipv6 '{contract.CollectorIpv6}', port {contract.CollectorPort}");
        // The whole contract is passed into the endpoint, so its collector addresses and port
        // travel together.
        receiver.HandleOtelConfig(new OtelCollectorEndpoint(contract));
    }

    [JsonRpcMethod("remedy-actions-one-of",
        UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);
        // Actions may be null. The ?. keeps this log line from throwing, and the loop below treats
        // null as an empty list.
        Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions?.Count}");
        // Actions run one at a time in list order, and each is awaited before the next starts, so
        // a slow user prompt delays the rest.
        foreach (var action in contract.Actions ?? [])
        {
            // Type strings not matched below fall through the switch and are skipped without a log
            // or an error.
            switch (action.Type)
            {
                case "display-message":
                {
                    // Unlike the standalone display-message handler, entries here also pass the
                    // contract's group id.
                    await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(
                        action.Message, action.ActionIdentifier, contract.GroupId));
                    break;
                }

                case "otp-authentication":
                {
                    // Inside a one-of, the remedy name is always the contract's DisplayName, and
                    // the ParseRemedyName fallback is not used.
                    await receiver.HandleOtpAsync(
                        new RemedyOtp(action.Message,
                            new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                            action.ActionIdentifier, contract.GroupId));
                    break;
                }

                case "password-authentication":
                {
                    await receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message,
                        new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                        action.ActionIdentifier, contract.GroupId));
                    break;
                }

                case "reason":
                {
                    // Reason remedies carry no provider, so Guid.Empty is passed as the provider
                    // id, here and in the standalone reason handler.
                    await receiver.HandleReasonAsync(new RemedyReason(action.Message,
                        new RemedyProperties(action.ClaimSuffix, providerId: Guid.Empty,
                            remedyName: contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                    break;
                }
            }
        }
    }

    [JsonRpcMethod("display-message",
        UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{contract.Message}'");
        // No group id is given, so this message is not tied to any one-of group.
        await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
    }

    [JsonRpcMethod("otp-authentication",
        UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        // The OTP, password and reason handlers all read the same RemedyContract shape. They
        // differ only in the receiver method called and in how the provider id is filled.
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{contract.ProviderId}'");
        await receiver.HandleOtpAsync(new RemedyOtp(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier));
    }

    [JsonRpcMethod("password-authentication",
        UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{contract.Message}'");
        await receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier));
    }

    [JsonRpcMethod("reason",
        UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{contract.Message}'");
        await receiver.HandleReasonAsync(new RemedyReason(contract.Message,
            new RemedyProperties(contract.ClaimSuffix, providerId: Guid.Empty, remedyName: ParseRemedyName(contract)), contract.ActionIdentifier));
    }

    [JsonRpcMethod("token-renewal-notification",
        UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation",
        UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed",
        UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Without single-object deserialization, StreamJsonRpc binds the params to the apps parameter
    /// by name or by position, so this payload is shaped differently from the other methods.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // Serializing the whole dictionary costs time, so it is only done when debug logging is
        // on.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
        }

        // The dictionary is wrapped as it is; no parsing or filtering of apps happens here.
        var appsContract = new AppsContract
        {
            Apps = apps
        };
        receiver.HandleAppUpdate(appsContract);
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
        }

        var contract = ConvertToContract<SendLogsContract>(node);
        // A missing id or hostname is logged and the call returns normally, so the caller gets a
        // success reply and nothing is collected.
        if (contract.Id == null || contract.Hostname == null)
        {
            Log.Warn($"Send Logs notification missing Id or Hostname; skipping. Id: '{contract.Id ?? "null"}', Hostname: '{contract.Hostname ?? "null"}'");
            return;
        }
        try
        {
            // Anything the receiver throws synchronously is mapped to a JSON-RPC error by the
            // catch blocks below.
            receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            // A NotImplementedException gets its own error code, -33000, instead of the generic
            // one. Its catch must stay ahead of the general catch.
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
        }
        catch (Exception error)
        {
            Log.Error($"Failed to collect logs. {error}");
            // Any other failure is logged in full and returned as InvocationError, with the
            // original message appended.
            throw new RemoteInvocationException("Failed to collect logs. " + error.Message, (int)JsonRpcErrorCode.InvocationError, null);
        }
    }

    private static string? ParseRemedyName(RemedyContract contract)
    {
        // A non-empty Name wins. For example, Name "" with DisplayName "B" gives "B", Name "A"
        // gives "A", and both null gives null.
        return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
    }

    private static T ConvertToContract<T>(JsonNode node)
    {
        // A JSON null payload deserializes to null, which is the case turned into an
        // InvalidRequest error below.
        var contract = JsonSerializer.Deserialize<T>(node);
        if (contract != null)
        {
            return contract;
        }

        Log.Warn("Failed to convert control channel contract.");
        throw new RemoteInvocationException("Invalid request", (int)JsonRpcErrorCode.InvalidRequest, null);
    }
}
