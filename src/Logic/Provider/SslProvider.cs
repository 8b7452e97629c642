namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair() => throw new NotImplementedException();

    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedCertificate) => throw new NotImplementedException();
}
