/*
 * Callbacks for what a gateway pushes over the control channel: relay and telemetry settings,
 * prompts for the user, token revocation and renewal, session removal, app updates and log
 * requests. The four prompt handlers return tasks; the others are synchronous.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    void HandleOtelConfig(OtelCollectorEndpoint endpoint);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);

    Task HandleOtpAsync(RemedyOtp otp);

    Task HandleReasonAsync(RemedyReason reason);

    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleSessionRemoved(SessionRemoved sessionRemoved);

    void HandleAppUpdate(AppsContract appsContract);

    void HandleSendLogs(string id, string hostname);
}
