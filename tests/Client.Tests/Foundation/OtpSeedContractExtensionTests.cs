/*
 * Checks the ToSeed extension, which picks a seed type from an OTP initialization reply's Type
 * string. It also checks that a null reply, or a missing field that the chosen type needs, throws
 * InvalidDataException.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Client.Tests.Foundation;

public class OtpSeedContractExtensionTests
{
    /// <summary>
    /// Every field is filled so that each type's required fields are present; the failure tests
    /// null out one field at a time.
    /// </summary>
    private static OtpInitializationResponseContract Reply(string? type) => new()
    {
        Type = type, Secret = "S", OtpAuthUrl = "otpauth://x", InputType = "numeric", Challenge = "c", Timeout = 30, State = "st"
    };

    /// <summary>
    /// Lower-case "secret" gives NoSeed, so Type is matched case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("Secret", typeof(SecretOtp))]
    [InlineData("RadiusChallenge", typeof(RadiusChallenge))]
    [InlineData("Push", typeof(PushOtp))]
    [InlineData("Fido2", typeof(FIDO2Otp))]
    [InlineData("secret", typeof(NoSeed))]
    public void EachTypeGivesItsSeed(string? type, Type expected) => Assert.IsType(expected, Reply(type).ToSeed());

    [Fact]
    public void MissingRequiredFieldsThrow()
    {
        // A null reply is rejected the same way as a missing field.
        Assert.Throws<InvalidDataException>(() => ((OtpInitializationResponseContract)null!).ToSeed());
        var secret = Reply("Secret");
        secret.OtpAuthUrl = null;
        Assert.Throws<InvalidDataException>(() => secret.ToSeed());
        var radius = Reply("RadiusChallenge");
        radius.InputType = null;
        Assert.Throws<InvalidDataException>(() => radius.ToSeed());
        var fido = Reply("Fido2");
        fido.Challenge = null;
        Assert.Throws<InvalidDataException>(() => fido.ToSeed());
    }
}
