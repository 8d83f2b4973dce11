/*
 * Drives the client's login against a controller. SetNewController first fixes the controller
 * address and CA certificate. Login then fetches a claims token, entitlement tokens and a VPN
 * certificate, in that order, and ValidateOnBoardingOtp completes an on-boarding that asked for a
 * second factor. The controller URL, identity provider and device info are kept in fields across
 * these calls, and IsOperationValid rejects calls made before they are set. Most controller
 * failures are turned into ErrorMessageException with a display message, while redirects and OTP
 * requests pass out as their own exception types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility;
using Json = Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi : IControllerLoginApi
    {
        /// <summary>
        /// Set by SetNewController, even when that call then fails, and reset only by CleanUp;
        /// IsOperationValid requires it before any login step.
        /// </summary>
        ControllerUrl _controllerUrl;
        /// <summary>
        /// Provider and device info are taken from LoginData in Login and are not reset by
        /// CleanLoginTokens, so after a failed or OTP-interrupted login the on-boarding OTP calls
        /// can still use them.
        /// </summary>
        private IdentityProvider _identityProvider;
        private DeviceInfo _deviceInfo;

        private readonly ControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly App.Interfaces.ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;

        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider, App.Interfaces.ISecureStorage secureStorage, ITokenProvider tokenProvider)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
        }


        /// <summary>
        /// Forgets the controller and login identity and lets the controller API clean its own
        /// state; this method does not itself clear the tokens held by the token and certificate
        /// providers.
        /// </summary>
        public void CleanUp()
        {
            _controllerUrl = null;
            _identityProvider = null;
            _deviceInfo = null;
            
            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Drops the claims token, the authorization data and the certificate provider's login
        /// tokens, so a half-finished login leaves none of them behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;

            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Check if login data is valid.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            // With checkAll false only the controller URL is required; checkAll true also needs
            // the provider and device info, which only Login sets. Failures throw
            // InvalidOperationException, which none of Login's handlers catch, so it reaches the
            // caller without any token cleanup.
            if (_controllerUrl == null)
            {
                Log.Error("Login called without settings controller Url");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without settings identity provider");
                throw new InvalidOperationException();
            }
            
            if (_deviceInfo == null)
            {
                Log.Error("Login called without settings device info");
                throw new InvalidOperationException();
            }
        }

        public void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // Stored before the try, so the URL stays set even when the certificate checks below
            // fail.
            _controllerUrl = controllerUrl;
            Log.Debug($"[SetControllerUrl: hostInfo '{controllerUrl}']");

            try
            {
                // Updates the client cookie and sets the CA certificate for SSL verification
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);
                try
                {
                    // Uses the freshly retrieved CA when there is one, otherwise the certificate
                    // the certificate provider already holds.
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // We failed to connect using regular certificate - try with next one after we initialized to that certificate
                    newCertificate = null;
                    // On a certificate rejection newCertificate has just been reset to null and
                    // the next CA is tried; a successful migration returns normally with
                    // newCertificate still null.
                    if (_controllerApi.MigrateNextCaCertificate(controllerUrl))
                    {
                        // Migration was performed with success
                        return;
                    }

                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
                }

                // Reached when Initialize accepts the certificate; newCertificate then holds
                // whatever RetrieveCaCertificate returned, which may be null.
                return;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                // Provided client is not compatible with this controller version
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                // Hostname does not match or certificate could not be verified
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {ex.Message}");
                // Catches rejections raised by RetrieveCaCertificate, or by the migration call in
                // the inner handler, which is why the log speaks of the next CA.
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
            }
            catch (HttpNotFoundException)
            {
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval has been rejected with 404.");
                // Listed before the general HttpException handler so that a 404 gets its own
                // NotAController message.
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ex)
            {
                // Failed to reach the controller
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
                // The IO error text itself becomes the display message.
                throw new ErrorMessageException(ex.Message);
            }
        }

        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the controller URL is checked here, because the provider and device info are
            // taken from loginData on the next lines.
            IsOperationValid();
            _identityProvider = loginData.IdentityProvider;
            _deviceInfo = loginData.DeviceInfo;
            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                // Claims token, entitlement tokens and VPN certificate are fetched in this order;
                // the first failure stops the remaining steps.
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                // Every handler in this method clears the login tokens before leaving, so a failed
                // attempt does not keep a claims token from an earlier step.
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                // Provided client is not compatible with this controller version
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                CleanLoginTokens();
                // LoginController turns a 406 from the controller into
                // ApiVersionIncompatibleException, which is shown here as the API-incompatible
                // message.
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (HttpSeeOtherException seeOtherException)
            {
                // Found 303 response on the first login, then the identity provider is an external one.
                Log.Info("Redirection to an external identity provider is received. URL: " + seeOtherException.Location);
                // The provider receives the redirect location before the exception is rethrown
                // unchanged to the caller.
                _identityProvider.SeeOther(seeOtherException.Location);
                CleanLoginTokens();
                throw;
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                CleanLoginTokens();
                // Reached, for example, when LoginController finds no further CA to migrate to and
                // rethrows the rejection; its message becomes the display text.
                throw new ErrorMessageException(ex.Message);
            }
        }

        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProviderName);

            // Login tokens from any earlier attempt are dropped before a new claims token is
            // requested.
            _certificateProvider.CleanLoginTokens();

            try
            {
                // Retrieve a Claims Token
                var result = _controllerApi.UpdateClaimsToken(loginData.DeviceInfo, loginData.IdentityProvider);
                // A password warning in the result is queued as a consumable, and the list is
                // created on demand when the caller passed none.
                if (result.PasswordWarning != null)
                {
                    if (loginData.Consumables == null)
                    {
                        loginData.Consumables = new List<IConsumable>();
                    }
                    loginData.Consumables.Add(new PasswordWarningConsumable(result.PasswordWarning.Message, result.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                // We failed to connect using regular certificate - try with next one after we initialized to that certificate
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl))
                {
                    // With no further CA to migrate to, the original rejection goes back to Login.
                    // After a successful migration the method calls itself, so the retried request
                    // runs through the same handlers and a warning is still recorded; it keeps
                    // repeating only while migrations succeed.
                    throw;
                }
                // Migration was performed with success - try authenticate again through the same handlers, so a warning is kept and errors are converted
                LoginController(loginData, authenticationDisplayMessage);
            }
            catch (HttpSeeOtherException)
            {
                // Rethrown unchanged so that Login can hand the redirect location to the identity
                // provider instead of reporting an error.
                throw;
            }
            catch (HttpNotAcceptableException ex)
            {
                // Client not compatible with this controller
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn($"Authentication to '{_controllerUrl}' failed on first login.");
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // A 401 on first login is shown with the caller's own authentication-failed text,
                // flagged true, rather than with a generic message.
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed, true);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // A 412 body is read as an on-boarding error contract. When the contract asks for
                // an OTP, OnBoardingOtpException carries the controller's OTP message; otherwise a
                // generic on-boarding failure is shown.
                var onBoardingError = Json.Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);

                if (onBoardingError.OtpRequired)
                {
                    throw new OnBoardingOtpException { OtpMessage = onBoardingError.OtpMessage };
                }
                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + onBoardingError.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                // Any other HTTP failure is logged with its status and shown as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException ex)
            {
                throw new ErrorMessageException(ex.Message);
            }
            catch (ArgumentException ex)
            {
                // Argument errors show the contact-your-administrator text with the exception
                // message appended in parentheses.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")", true);
            }
        }

        public void RetrieveEntitlementToken(LoginData loginData)
        {
            // Needs the controller, provider and device info, so it throws
            // InvalidOperationException when called before Login has set them.
            IsOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");

                // Send requests to retrieve entitlement tokens
                var authorizationData = _controllerApi.UpdateEntitlementTokens();

                // Check if we received any entitlement tokens
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");

                    // Only reached when at least one token came back; an empty token list counts
                    // as a failed login with NoEntitlementToken even though the request itself
                    // succeeded.
                    ParseMotd(loginData, authorizationData);
                }
                else
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
                }
            }
            catch (IOException ex)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                // Listed before the general HttpException handler so that a license-limit response
                // gets its own message.
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                // Unlike the claims step, other HTTP rejections here show the exception's own
                // message.
                throw new ErrorMessageException(ex.Message);
            }
        }

        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            // A null or empty message of the day adds nothing; otherwise it is queued as a
            // MotdConsumable, creating the list if needed.
            if (string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                return;
            }
            if (loginData.Consumables == null)
            {
                loginData.Consumables = new List<IConsumable>();
            }
            loginData.Consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
        }

        /// <summary>
        /// Check if a VPN token is accepted by the Controller.
        /// </summary>
        private void UpdateVpnToken()
        {
            // By this point the claims and entitlement steps have set everything, so the full
            // check only fails when this runs outside Login.
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");

                // Send requests to validate a previously retrieved VPN token (or retrieve a new one) and update local configuration
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retreived during login.");
                    // A false result from the controller API is treated as a failed login rather
                    // than being ignored.
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException ex)
            {
                // Invalid certificate or connection failure
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
        }

        public void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled)
        {
            // Requires the controller URL, provider and device info kept from SetNewController and
            // Login.
            IsOperationValid(true);
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For a push seed flagged to send the password, the credential provider's password
                // replaces the typed OTP; other seeds or providers keep otp as given.
                if (((seed as PushOtp)?.SendPassword ?? false) && _identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // A RADIUS challenge supplies its state, and a seed with a timeout supplies that
                // value; otherwise state is null and the timeout is 0.
                var state = (seed as RadiusChallenge)?.State;
                var authenticationStatusResult = _controllerApi.CoreApi.OnBoardWithOtp(_identityProvider, _deviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                // The key includes the device id and is null when the provider yields no
                // distinguished part.
                var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, _identityProvider, _deviceInfo, true);
                // When canceled is already true, only the on-boarding cookie is stored and the
                // authentication result is dropped. With no key, cancellation is ignored and
                // post-authentication runs.
                if (canceled && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationStatusResult.OnBoardingCookie);
                    return;
                }

                Log.Info("Successfully on-boarded with OTP.");
                // Post-authentication also receives the key, which may be null here.
                _controllerApi.HandlePostAuthentication(authenticationStatusResult, onBoardingKey);
            }
            catch (IOException ex)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + ex.Message);
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex) when (!(ex is HttpPreconditionFailedException))
            {
                // The filter lets HttpPreconditionFailedException leave this method unconverted.
                // For a 401 the body is read as an error contract, and its message is kept as
                // detail for the exceptions below.
                string message = null;
                if (ex.StatusCode == HttpResponseCode.Http_Unauthorized)
                {
                    var contract = Json.Serializer.ToObject<ControllerErrorContract>(ex.Body);
                    message = contract.Message;
                }

                // Check if we need to re-negotiate since we got 401 Unauthorized and state/challengeId is set.
                // This would most likely happen if the RADIUS challenge got invalidated on the controller
                // due to e.g. (or if user was NOT notified) if it took too long to provide an answer to the 2FA challenge.
                var state = (seed as RadiusChallenge)?.State;
                // A RADIUS state answered with 401 or 500 means the challenge has to be negotiated
                // again, so RadiusReinitializeException is thrown instead of an error message.
                if (!string.IsNullOrEmpty(state) && (ex.StatusCode == HttpResponseCode.Http_Unauthorized || ex.StatusCode == HttpResponseCode.Http_InternalServerError))
                {
                    throw new RadiusReinitializeException(ex, message);
                }

                Log.Error($"Request to controller during on-boarding OTP authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);
                // invalidInput doubles as the isGlobal flag. When the status is not an
                // invalid-input error the text is InternalError; otherwise it is
                // AdditionalAuthenticationFailed for push or FIDO2 seeds and InvalidOtp for the
                // rest.
                var errorMessage = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, invalidInput);

                throw new ErrorMessageException(errorMessage, message, invalidInput);
            }
            catch (ArgumentException ex)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")", true);
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // Performs no validity check; the fields are passed as they stand, so this relies on
            // SetNewController and Login having run first.
            return _controllerApi.InitializeOnBoardingOtpSeed(_controllerUrl, _deviceInfo, _identityProvider);
        }

        public List<IdentityProvider> GetProviders()
        {
            List<IdentityProvider> providerNames;
            try
            {
                // Uses only the controller URL and skips IsOperationValid; the provider names are
                // logged before the list is returned.
                providerNames = _controllerApi.RetrieveProviderNames(_controllerUrl);
                var names = providerNames.Select(name => name.Name);
                Log.Info("Provider names: " + names.ToArrayString());
            }
            catch (HttpNotFoundException)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with 404.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }

            return providerNames;
        }

        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return _controllerApi.FetchIdentityProviderById(id);
        }

        public IdentityProvider FetchIdentityProviderByName(string name)
        {
            return _controllerApi.FetchIdentityProviderByName(name);
        }

        public void StoreClientCertificate()
        {
            // Storing and removing both act on the certificate for the current controller URL,
            // which may be null before SetNewController.
            _certificateProvider.StoreClientCertificate(_controllerUrl);
        }

        public void RemoveClientCertificate()
        {
            _certificateProvider.RemoveClientCertificate(_controllerUrl);
        }
    }
}
