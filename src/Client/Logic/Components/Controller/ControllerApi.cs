/*
 * Wraps a ControllerCoreApi together with the client's secure storage, certificate provider, token
 * provider and untrusted-claims handler, so that each controller call reads its inputs from this
 * shared state and writes its results back into it. Claims-token retrieval ends in
 * HandlePostAuthentication, which stores any new on-boarding cookie, installs the claims token,
 * refreshes the DNS, FIPS and inactivity settings and starts the device-claims update.
 * Entitlement, VPN certificate, OTP and password calls then work from the claims token held by the
 * token provider. DNS and FIPS changes raise their events only when the new value differs from the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller {
    public class ControllerApi : IRemedyActionHandler, IControllerApi {
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        /// <summary>
        /// ValidateOtp and ValidateEnterPassword check this flag before contacting the controller.
        /// </summary>
        public bool IsInitialized => CoreApi.IsInitialized;
        public ControllerCoreApi CoreApi { get; }
        public bool FipsEnabled { get; private set; }
        public DnsSettings DnsSettings { get; private set; }
        /// <summary>
        /// Set only from an authentication response; CleanUp leaves it unchanged, unlike
        /// DnsSettings and FipsEnabled.
        /// </summary>
        public int InactivityTimeoutMinutes { get; private set; }

        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;
        public event DnsSettingsChanged OnDnsSettingsChanged;

        public ControllerApi(ISecureStorage secureStorage,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            int connectionTimeout) {
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        public void CleanUp() {
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            DnsSettings = default;
            // After this reset, a later authentication that reports FIPS as enabled raises
            // OnFipsEnabledChanged again.
            FipsEnabled = false;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion) {
            // The CA certificate is read from the provider at call time, so after
            // MigrateNextCaCertificate swaps it, a reinitialized fetcher uses the new certificate.
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl) {
            return CoreApi.RetrieveProviderNames(controllerUrl, _certificateProvider.CaCertificate);
        }

        public IdentityProvider FetchIdentityProviderByName(string name) {
            return CoreApi.GetIdentityProviderByName(name);
        }

        public IdentityProvider FetchIdentityProviderById(Guid id) {
            return CoreApi.GetIdentityProviderById(id);
        }

        public PostAuthenticationResponse UpdateClaimsToken(DeviceInfo deviceInfo, IdentityProvider provider) {
            Log.Info("Retrieving claims token.");

            var caCertificate = _certificateProvider.CaCertificate;
            // The key built with true is the current format; the false variant is an older format
            // used only as a fallback. A null key means no cookie is sent and, in
            // HandlePostAuthentication, none is stored.
            var onBoardingKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, deviceInfo, true);
            
            string onBoardingCookie = null;
            if (onBoardingKey != null) {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                if (string.IsNullOrEmpty(onBoardingCookie)) {
                    // Fallback: when no cookie exists under the current key, a cookie found under
                    // the old-format key is used and copied to the current key.
                    var oldOnboardingCookieKey =
                        ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, deviceInfo,
                            false);
                    onBoardingCookie = _secureStorage.FetchOnBoardingCookie(oldOnboardingCookieKey);
                    if (!string.IsNullOrEmpty(onBoardingCookie)) {
                        Log.Info("Found on-boarding cookie with old format. Migrate to new format.");
                        // The old-format entry is not removed here; the cookie is only written
                        // again under the new key.
                        _secureStorage.StoreOnBoardingCookie(onBoardingKey, onBoardingCookie);
                    } else {
                        Log.Info("No on-boarding cookie found.");
                        // Turns an empty string from storage into null, so GetClaimsToken receives
                        // either a real cookie or null.
                        onBoardingCookie = null;
                    }
                } else {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var tokenResponse = CoreApi.GetClaimsToken(provider, deviceInfo,
                _tokenProvider.ClaimsToken, onBoardingCookie);

            // The same key is passed on, so a cookie returned by the controller replaces the one
            // stored under the current format.
            var result = HandlePostAuthentication(tokenResponse, onBoardingKey);

            // discard token for security
            provider.DiscardToken();

            return result;
        }

        public AuthorizationData UpdateEntitlementTokens() {
            Log.Info("Retrieving entitlement tokens.");

            // Both the claims token and the untrusted claims token are sent in the authorization
            // request.
            var tokenResponse = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);
            // Only a non-empty token list replaces the stored AuthorizationData; an empty response
            // is still returned, but the previous data is kept.
            if (tokenResponse.Tokens.Count > 0) {
                Log.Info($"{tokenResponse.Tokens.Count} new entitlement token(s) retrieved.");
                foreach (var site in tokenResponse.UiInfos) {
                    Log.Info(
                        $"Entitlements for '{site.SiteName}': {string.Join(", ", site.Entitlements.Select(e => e.DisplayName))}");
                }

                _tokenProvider.AuthorizationData = tokenResponse;
            }

            return tokenResponse;
        }

        public bool UpdateVpnCertificate(ControllerUrl controllerUrl) {
            Log.Info("Retrieving VPN certificate.");
            // A missing claims token yields null through the null-conditional operator and is
            // treated like an empty distinguished name.
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName)) {
                // we cannot retrieve/regenerate certificates etc. if we have no distinguished name
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (RetrieveVpnCertificate(controllerUrl) == false) {
                Log.Warn($"[InternalProcess: {nameof(RetrieveVpnCertificate)} failed]");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl) {
            // Called only after UpdateVpnCertificate has confirmed a non-empty distinguished name,
            // so ClaimsToken is not null here.
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The key has the form "distinguishedName@host", the same form ClientCertificateExists
            // uses.
            var key = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);

            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken, _secureStorage,
                key);
        }

        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse,
            string onBoardingKey) {
            var result = new PostAuthenticationResponse();

            // save on-boarding cookie for later
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null) {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            if (authenticationResponse.PasswordWarning != null) {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. " +
                     $"Claims Token: [{authenticationResponse.ClaimsToken.Info}], " +
                     $"On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                     $"Device Scripts: [{authenticationResponse.DeviceScriptChecksums.ToArrayString()}]");
            // The new claims token is installed before the settings and device-claims updates. The
            // script download callback uses the response's token directly rather than reading it
            // back from the provider.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;

            UpdateDnsSettings(authenticationResponse);
            UpdateFipsSettings(authenticationResponse.FipsEnabled);
            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            _untrustedClaimsHandler.RunDeviceClaimsUpdate(
                authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken, scriptsToDownload)
            );

            return result;
        }

        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl) {
            Log.Info(
                $"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");
            // Candidate certificates are looked up by controller host name.
            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (nextCaCertificate == null) {
                // With no next certificate, any pending forced update is cleared and the caller
                // gets false.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            } else {
                // re-initialize the REST fetcher with the next CA certificate
                CoreApi.Initialize(controllerUrl, nextCaCertificate);

                Log.Info("Next CA certificate is in use. Migrating storage.");

                // since we use the CA cert ID key prefix as part of the storage keys, 
                // we have to migrate the keys with the next CA certificate
                var oldKeyPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
                var newKeyPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
                _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldKeyPrefix, newKeyPrefix);

                // update our internal certificate provider to use it
                _certificateProvider.CaCertificate = nextCaCertificate;
                // we can only force an update of the VPN certificate
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

                return true;
            }
        }

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed) {
            Log.Info($"Initializing OTP seed for {providerId}");
            // The out value stays null on every failure path.
            otpSeed = null;

            try {
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                // A null seed without an exception returns false without logging an error.
                if (otpSeed != null) {
                    return true;
                }
            } catch (IOException e) {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            } catch (HttpException e) {
                Log.Error(
                    $"Request to controller during OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(ControllerUrl controllerUrl, DeviceInfo deviceInfo, IdentityProvider provider) {
            Log.Info("Initializing on-boarding OTP seed.");
            try {
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            } catch (IOException e) {
                Log.Error(
                    $"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                // A connection failure shows the exception's own message, while an HTTP rejection
                // below shows only the generic InternalError text.
                throw new ErrorMessageException(e.Message, false);
            } catch (HttpException e) {
                Log.Error(
                    $"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError, false);
            }
        }

        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled) {
            Log.Info($"Sending OTP pin to controller. {info}");

            // Unlike ValidateEnterPassword, this method throws instead of returning an error
            // result.
            if (!CoreApi.IsInitialized) {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError, false);
            }

            if (info.SendPassword) {
                // When the password should be sent, it replaces info.Otp; for a provider that is
                // not a CredentialProvider, Otp becomes null.
                info.Otp = (identityProvider as CredentialProvider)?.Credentials.Password;
            }
            
            try {
                var tokenResponse = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // The canceled flag is a ref parameter read after the blocking call returns. A
                // cancellation made during the request discards the new token and keeps the
                // current claims token.
                if (canceled) {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             $"{info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (tokenResponse != null) {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = tokenResponse;
                    return;
                }

                throw new ErrorMessageException(DisplayMessages.InternalError, false);
            } catch (IOException e) {
                Log.Error("Connection to controller during OTP authentication has failed. " +
                          $"Reason: {e.Message}");
                throw new ErrorMessageException(e.Message, false);
            } catch (HttpException e) {
                string serverErrorMessage = null;

                // Only a 401 body is parsed as a ControllerErrorContract; for any other status the
                // server message stays null.
                if (e.StatusCode == HttpResponseCode.Http_Unauthorized) {
                    var controllerError = e.Body.ToObject<ControllerErrorContract>();
                    serverErrorMessage = controllerError.Message;
                }

                // When info.State is set, a 401 or a 500 is rethrown as
                // RadiusReinitializeException with the server message. Every other rejection
                // becomes an ErrorMessageException whose text depends on Push, FIDO2 and whether
                // the status counts as invalid input.
                if (info.State != null &&
                    (e.StatusCode == HttpResponseCode.Http_Unauthorized ||
                     e.StatusCode == HttpResponseCode.Http_InternalServerError)) {
                    throw new RadiusReinitializeException(e, serverErrorMessage);
                } else {
                    Log.Error(
                        $"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                    var isHttpErrorInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                    var message = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpErrorInvalidInput);
                    throw new ErrorMessageException(message, serverErrorMessage, isHttpErrorInvalidInput);
                }
            }
        }

        public bool ValidateEnterPassword(EnterPasswordInfo info,
            out ErrorMessage errorMessage) {
            Log.Info($"Sending Password to controller. {info}]");

            errorMessage = null;
            // Errors are reported through errorMessage with a false result rather than thrown.
            if (!CoreApi.IsInitialized) {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try {
                var tokenResponse = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (tokenResponse != null) {
                    Log.Info($"Successfully got a new claims token with Password for " +
                             $"{info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = tokenResponse;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
                return false;
            } catch (HttpException e) {
                Log.Error(
                    $"Request to controller during Password authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                // A status that counts as invalid input maps to InvalidPassword; any other HTTP
                // status maps to InternalError.
                errorMessage = new ErrorMessage(HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode)
                    ? DisplayMessages.InvalidPassword
                    : DisplayMessages.InternalError);
            } catch (IOException e) {
                Log.Error("Connection to controller during Password authentication has failed. " +
                          $"Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }

            return false;
        }
        

        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse) {
            var newSettings = new DnsSettings(
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests);

            // The event fires only when the DNS servers, search domains or blocking flag differ
            // from the current settings.
            if (!DnsSettings.Equals(newSettings)) {
                DnsSettings = newSettings;
                OnDnsSettingsChanged?.Invoke();
            }
        }

        private void UpdateFipsSettings(bool fipsEnabled) {
            Log.Debug($"{fipsEnabled}");
            // Repeated authentications that report the same FIPS state raise no event.
            if (FipsEnabled != fipsEnabled) {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }
    }
}
