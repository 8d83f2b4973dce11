/*
 * Implements ISslProvider through OpenSslWrapper native calls, for key-pair generation and
 * certificate packaging.
 */
using Shared.Client.Types.RsaKey;
using Shared.Openssl;

namespace Shared.Client.Logic.Provider
{
    class OpenSslProvider : ISslProvider
    {
        public RsaKeyPair GenerateKeyPair()
        {
            var rsaKeyExchange =
                OpenSslWrapper.shim_rsa_keygen(4096).Split(new [] { ',' });

            // The keygen result is split on commas, and the second field and then the first are
            // passed to RsaKeyPair's constructor.
            return new RsaKeyPair(rsaKeyExchange[1], rsaKeyExchange[0]);
        }

        public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
        {
            return OpenSslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
        }
    }
}
