namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginCertificateRefreshContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateRefreshContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Reads the certificate store again; returns the certificates to choose from (thumbprint and
    /// subject), none when no certificate sign-in is pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var loginAction = context.StatusProvider.GetPendingConsumerActions().OfType<CertificateLoginAction>().FirstOrDefault();
        var certificates = loginAction?.Refresh().Select(certificate => new Dictionary<string, string> { ["thumbprint"] = certificate.Thumbprint, ["subject"] = certificate.Subject }).ToList();
        return Task.FromResult<object?>(certificates ?? []);
    }
}
