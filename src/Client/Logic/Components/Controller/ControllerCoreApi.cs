using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerCoreApi : ICaCertificateFetcher, IVpnCertificateFetcher
    {
        public ControllerCoreApi(int connectionTimeout)
        {
        }
        public bool IsInitialized { get; set; }
        public int ApiVersion { get; set; }
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            throw new NotImplementedException();
        }
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            throw new NotImplementedException();
        }
        public void CleanUp()
        {
            throw new NotImplementedException();
        }
        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl, string caCertificate)
        {
            throw new NotImplementedException();
        }
        public IdentityProvider GetIdentityProviderByName(string name)
        {
            throw new NotImplementedException();
        }
        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            throw new NotImplementedException();
        }
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            throw new NotImplementedException();
        }
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            throw new NotImplementedException();
        }
        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            throw new NotImplementedException();
        }
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            throw new NotImplementedException();
        }
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            throw new NotImplementedException();
        }
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            throw new NotImplementedException();
        }
        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string state, int timeout)
        {
            throw new NotImplementedException();
        }
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            throw new NotImplementedException();
        }
        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            throw new NotImplementedException();
        }
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            throw new NotImplementedException();
        }
        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            throw new NotImplementedException();
        }
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            throw new NotImplementedException();
        }
    }
}
