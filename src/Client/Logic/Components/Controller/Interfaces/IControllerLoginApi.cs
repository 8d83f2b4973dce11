/*
 * Controller calls that the login wizard steps make. The certificate and credentials steps put
 * their secret on the provider held by LoginData before calling Login, and they handle
 * OnBoardingOtpException and ErrorMessageException from it. The on-boarding step calls
 * InitializeOnBoardingOtpSeed, then ValidateOnBoardingOtp, then RetrieveEntitlementToken.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public interface IControllerLoginApi
    {
        void CleanUp();
        void SetNewController(ControllerUrl controllerUrl, out string newCertificate);
        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);
        void RetrieveEntitlementToken(LoginData loginData);
        /// <summary>
        /// canceled is passed by reference so that a flag set while validation runs can be seen by
        /// the implementation.
        /// </summary>
        void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled);
        IOtpSeed InitializeOnBoardingOtpSeed();
        List<IdentityProvider> GetProviders();
        IdentityProvider FetchIdentityProviderById(Guid id);
        IdentityProvider FetchIdentityProviderByName(string name);
        void StoreClientCertificate();
        void RemoveClientCertificate();
    }
}
