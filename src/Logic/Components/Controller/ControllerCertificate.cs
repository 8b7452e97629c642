namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Types;

public static class ControllerCertificate
{
    public static string CreateCertificateStorageName(ControllerUrl? controllerUrl, string? distinguishedName) => throw new NotImplementedException();
}
