namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Types;

public static class ControllerCertificate
{
    /// <summary>
    /// The secure-storage name of the VPN certificate of one user on one controller, e.g.
    /// "vpn-certificate:ctl.example.com:443:CN=alice,OU=local".
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl? controllerUrl, string? distinguishedName) =>
        $"vpn-certificate:{controllerUrl?.Url?.Authority}:{distinguishedName}";
}
