/*
 * Checks how the REST fetcher built by RestFetcherFactory turns controller replies and TLS
 * failures into typed exceptions, and that a JWT parses only with the public key of the CA that
 * signed it. Each test starts in-process collectives from TestCollective, points fetchers at one
 * server's controller URL with a chosen CA PEM, and asserts on the exception type and its fields.
 * The first test runs its checks in sequence against shared servers, and it disposes the primary
 * server last so that every earlier call can still reach it.
 */
namespace Client.Tests.Controller;

using System.Security.Cryptography;
using Collective;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

public class ControllerLinkTests
{
    [Fact]
    public async Task StatusCodesAndCertificatesBecomeTheExceptionsCallersCatch()
    {
        // The seeded user has an on-boarding OTP, so the correct password ends in a 412 carrying
        // otpRequired instead of a sign-in, while a wrong password yields 401.
        var data = new CollectiveData
        {
            IdentityProviders = [new() { Id = Guid.NewGuid(), Name = "local" }],
            Users = [new() { Name = "carol", Password = "secret", IdentityProvider = "local", OnBoardingOtp = "123456" }],
        };
        await using var collective = await TestCollective.StartAsync(data);
        // This second collective is used only for its different CA, which makes trust fail further
        // down.
        await using var other = await TestCollective.StartAsync();
        var url = collective.Server.ControllerUrl;
        using var fetcher = RestFetcherFactory.Create(url, collective.Server.Ca.Pem, 5, 1, () => null);

        await fetcher.ConnectAsync();
        Assert.Equal("local", (await fetcher.FetchAsync<ProviderNameObject, object>("GET:/identity-providers/local", null, null, 0)).Name);
        // An unknown provider name maps to HttpNotFoundException.
        await Assert.ThrowsAsync<HttpNotFoundException>(() => fetcher.FetchAsync<ProviderNameObject, object>("GET:/identity-providers/nobody", null, null, 0));
        // POST to an endpoint answered by GET maps to HttpNotAllowedException.
        await Assert.ThrowsAsync<HttpNotAllowedException>(() => fetcher.FetchAsync<CertificateContract, object>("POST:/certificate-authority/ca/", null, null, 0));
        var unauthorized = await Assert.ThrowsAsync<HttpUnauthorizedException>(() => SignInAsync(fetcher, "wrong"));
        Assert.Equal(401, unauthorized.StatusCode);
        Assert.Contains("Invalid user name or password", unauthorized.Body);
        var onBoarding = await Assert.ThrowsAsync<HttpPreconditionFailedException>(() => SignInAsync(fetcher, "secret"));
        Assert.Contains("\"otpRequired\":true", onBoarding.Body);

        // Only the fourth argument differs from the first fetcher (99 against 1), and with it the
        // server answers 406.
        using var newerClient = RestFetcherFactory.Create(url, collective.Server.Ca.Pem, 5, 99, () => null);
        await Assert.ThrowsAsync<HttpNotAcceptableException>(() => newerClient.FetchAsync<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0));

        using var trustingOtherCa = RestFetcherFactory.Create(url, other.Server.Ca.Pem, 5, 1, () => null);
        // Trusting another collective's CA makes ConnectAsync fail with InvalidCa set, and a plain
        // fetch fails with the same exception type.
        Assert.True((await Assert.ThrowsAsync<CertificateInvalidException>(trustingOtherCa.ConnectAsync)).InvalidCa);
        await Assert.ThrowsAsync<CertificateInvalidException>(() => trustingOtherCa.FetchAsync<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0));

        // With the server gone, the fetcher's call fails at the connection and surfaces as
        // IOException, not as an HTTP status exception.
        await collective.Server.DisposeAsync();
        await Assert.ThrowsAsync<IOException>(() => fetcher.FetchAsync<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0));
    }

    [Fact]
    public async Task AJwtIsReadOnlyWhenItsSignatureVerifies()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var other = await TestCollective.StartAsync();
        // The token's exp of 1 is long past, yet parsing below still returns the claims, so
        // ParseJwt's outcome here turns on the signature, not on expiry.
        var jwt = collective.Server.Ca.CreateJwt(new() { ["username"] = "alice", ["exp"] = 1 });

        Assert.Equal("alice", TokenParser.ParseJwt<ClaimsTokenInfo>(jwt, collective.Server.Ca.Certificate.PublicKey.GetRSAPublicKey()!.ExportSubjectPublicKeyInfoPem()).Username);
        // The same token checked against another CA's public key throws CryptographicException.
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<ClaimsTokenInfo>(jwt, other.Server.Ca.Certificate.PublicKey.GetRSAPublicKey()!.ExportSubjectPublicKeyInfoPem()));
    }

    /// <summary>
    /// Posts carol's login to the local provider with the given password; the 401 and 412 cases
    /// above both go through it.
    /// </summary>
    private static Task<AuthenticationResponseContract> SignInAsync(IRestFetcher fetcher, string password) =>
        fetcher.FetchAsync<AuthenticationResponseContract, LoginContract>("POST:/authentication/", new LoginContract { ProviderName = "local", Username = "carol", Password = password }, null, 0);
}
