namespace Shared.Client.Resources;

public static class DisplayMessages
{
    public static string ApiIncompatibleError { get; }

    public static string CertificateFailed { get; }

    public static string ControllerConnectionError { get; }

    public static string InternalError { get; }

    public static string InvalidCertificateError { get; }

    public static string InvalidClaimsToken { get; }

    public static string InvalidControllerUrl { get; }

    public static string InvalidIdentityProvider { get; }

    public static string InvalidPassword { get; }

    public static string LicenseError { get; }

    public static string LoginFailed { get; }

    public static string NoEntitlementToken { get; }

    public static string NotAController { get; }

    public static string OnBoardingFailedError { get; }

    public static string PleaseContactYourAdministrator { get; }

    public static string ProfilesControlledByAdmin { get; }

    public static string SamlFailed { get; }
}
