using System;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class TrustCertificateLoginHandler
    {
        public static string RetrieveCertificateInfo(string certificate, CertificateInfoType infoType)
        {
            throw new NotImplementedException();
        }
    }
}
