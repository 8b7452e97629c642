namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;

public static class ControllerOnBoarding
{
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) => throw new NotImplementedException();

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo deviceInfo) => throw new NotImplementedException();

    public static string GetOnBoardingPrefix(string caCertificate) => throw new NotImplementedException();
}
