using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CertificateIdentityProvider : IdentityProvider
    {
        public SecureCertificate Certificate { get; set; }
        public string CertificateName { get; set; }

        public SignedData CreateSignedData()
        {
            throw new NotImplementedException();
        }
    }
}
