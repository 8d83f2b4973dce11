/*
 * Keeps a controller client's claims token, entitlement tokens, CA certificate and VPN certificate
 * up to date, driven by repeated calls to Process with the current time. Process runs
 * InternalProcess only once the controller timeout has elapsed. It arms that timeout before each
 * run and makes it Inactive again only on success, so a run that throws leaves it armed and the
 * next attempt waits for it to elapse. InternalProcess first turns the token validity flags into
 * one pending task in _tokenUpdateStatus, then works through initialization, claims refresh or
 * update, entitlement update, next-CA check and VPN certificate in that fixed order. A UI renewal
 * handler, whose completion callback moves the state on, and a retry counter shared by both token
 * kinds carry state across runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Provider.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// Holds the one token task in flight; new tasks are only chosen while it is NoUpdate, so a
        /// pending task is never overwritten by the validity checks.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,

            // Used only after we are sure we don't need to use browser for claims token
            RefreshClaimsToken
        }

        /// <summary>
        /// One counter serves both claims and entitlement failures; a success or an unauthorized
        /// reply resets it to this value.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private readonly ActionCenter _actionCenter;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly Shared.Base.Types.Timeout _controllerTimeout;
        private readonly DeviceInfo _deviceInfo;
        private readonly ControllerApi _controllerApi;
        private readonly bool _isService;
        /// <summary>
        /// Non-null while a UI-driven renewal exists; InternalProcess starts a new one only when
        /// this is null, and a successful claims update cleans it up and clears it.
        /// </summary>
        private ProviderHandler _renewTokenProviderHandler;
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
        /// <summary>
        /// Starts true and is set true again after each successful claims update, so the next CA
        /// certificate is fetched once per new claims token.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public LogicStatus Status { get; private set; }
        public event LogoutDelegate OnLogout;
        public PasswordWarningContract PasswordWarning { get; private set; }

        /// <summary>
        /// Both validities start Valid and the timeout starts Inactive, so no token work is chosen
        /// until the token provider or a certificate migration marks a token otherwise.
        /// </summary>
        public ControllerLogic(bool isService, ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi, DeviceInfo deviceInfo,
            ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
            _providerHandlerFactory = providerHandlerFactory;
            _tokenProvider = tokenProvider;
            _deviceInfo = deviceInfo;

            Status = LogicStatus.Working;
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            
            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            _controllerTimeout.TimeoutBehavior = Shared.Base.Types.Timeout.Behavior.Inactive;
            _certificateProvider = certificateProvider;
        }

        public void ClearPasswordWarning()
        {
            PasswordWarning = null;
        }

        public void Dispose()
        {
            _renewTokenProviderHandler?.CleanUp();
            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            // Reported as Working until a run completes; a skipped or failed call leaves it
            // Working.
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime))
                return;

            try
            {
                // Armed before the work so that any exception below leaves the timeout active and
                // delays the next attempt.
                _controllerTimeout.ActivateTimeout(currentTime, Shared.Base.Types.Timeout.Behavior.Normal);
                InternalProcess(_controllerUrl, _identityProvider);
                // Reached only when InternalProcess returns without throwing, including its early
                // logout returns.
                _controllerTimeout.TimeoutBehavior = Shared.Base.Types.Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                // The next run of InternalProcess sees NextCaCert and calls
                // MigrateNextCaCertificate before any token work.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException e)
            {
                // Converted and rethrown, so it escapes Process to the caller instead of being
                // logged like the other HTTP errors.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (HttpPreconditionFailedException)
            {
                Log.Info($"On-boarding failure during claims token renewal at '{_controllerUrl}'. Will logout.");
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
        }

        /// <summary>
        /// The callback runs when the handler finishes renewing: it copies the handler's provider
        /// settings back into the shared identity provider and sets UpdateClaimsToken, so a later
        /// run requests the claims token with them.
        /// </summary>
        private void StartTokenRenewal(int timeLeft)
        {
            _renewTokenProviderHandler = _providerHandlerFactory.CreateProviderHandler(_actionCenter, _identityProvider);
            _renewTokenProviderHandler.RenewToken(timeLeft, () =>
            {
                _identityProvider.CopySettings(_renewTokenProviderHandler.Provider);
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }, true);
        }

        private void InternalProcess(ControllerUrl controllerUrl, IdentityProvider selectedProvider)
        {
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                // A migrated CA certificate marks the claims token Expired, which the checks below
                // turn into a new claims token request.
                if (_controllerApi.MigrateNextCaCertificate(controllerUrl))
                {
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                }
            }

            // The null check keeps a second handler from being created while one exists. In that
            // case an unauthorized reply only shows its error on the existing handler.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal && _renewTokenProviderHandler == null)
            {
                // Switched before the handler starts so later runs don't start it again; only the
                // renewal callback moves the state on from here.
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

                // Relies on an existing claims token, whose revocation time becomes the time left
                // given to the renewal.
                var seconds = _tokenProvider.GetRevocationTime(_tokenProvider.ClaimsToken.Info.TokenId);

                StartTokenRenewal(seconds);
            }

            // New tokens need to be requested unless an update is already in progress.
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid &&
                _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                // Precedence is silent refresh first, then browser or UI renewal if the provider
                // needs it, else a direct update request.
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (selectedProvider.RequireUiAction())
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                else
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            // Entitlement is only chosen when no claims work is pending; a successful claims
            // update moves to UpdateEntitlement anyway.
            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid &&
                _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // Initialization takes the whole run; token work waits for the next run, and it needs
            // a CA certificate to be present.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");
                _controllerApi.ReinitializeFetcher(controllerUrl, _controllerApi.CoreApi.ApiVersion);
            }
            else
            {
                // Silently refreshes the existing claims token
                if (ShouldRefreshClaimsToken(_identityProvider))
                {
                    Log.Info("Refreshing claims token.");

                    try
                    {
                        var refreshedClaimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                        Log.Info($"Refresh succeeded. Claims Token: [{refreshedClaimsToken.Info}]");
                        _tokenProvider.ClaimsToken = refreshedClaimsToken;
                        // The claims token is replaced and no other step runs for it; entitlement
                        // validity is only checked again on the next run.
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                    catch (HttpNotFoundException)
                    {
                        // Each failure here sets UpdateClaimsToken, so the full update below runs
                        // in this same run.
                        Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (HttpUnauthorizedException)
                    {
                        Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (HttpException e)
                    {
                        Log.Warn("Unexpected HTTP response from the controller while refreshing the claims token. Reason: " + e.Message);
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                }

                // Asks for a new claims token
                if (ShouldUpdateClaimsToken(_identityProvider))
                {
                    try
                    {
                        // On success the state becomes UpdateEntitlement, so the entitlement
                        // request below follows in the same run. The renewal handler is released
                        // and the CA check is enabled again.
                        var response = _controllerApi.UpdateClaimsToken(_deviceInfo, selectedProvider);
                        PasswordWarning = response.PasswordWarning;
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                        _checkNextCaCertificate = true;
                        _renewTokenProviderHandler?.CleanUp();
                        _renewTokenProviderHandler = null;
                    }
                    catch (HttpUnauthorizedException e)
                    {
                        // Sends the user back to UI renewal: the next run starts a handler if none
                        // exists, otherwise the message is shown on the current one.
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        Log.Warn($"Authentication to '{controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                        _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(e.Message));
                    }
                    catch (ArgumentException e)
                    {
                        Log.Warn("Claims token update failed. " + e.Message);
                        // Logs out and returns, skipping the entitlement, CA and VPN steps.
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")"));
                        return;
                    }
                    catch (Exception e) when (e is CryptographicException || e is HttpSeeOtherException)
                    {   
                        // Handled like an unauthorized reply, but the retry counter is left as it
                        // is.
                        Log.Info($"Authentication to '{controllerUrl}' has been redirected to an external SAML provider while renewing claims token. Prompting user to re-authenticate.");
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                        _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(e.Message));
                    }
                    catch (Exception e) when (!_isService && _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired && (e is IOException || e is HttpException))
                    {
                        _tokenUpdateRetriesLeft--;

                        if (_tokenUpdateRetriesLeft <= 0)
                        {
                            Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                        }

                        _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(e.Message));
                        throw;
                    }
                }

                // Asks for new tokens for services
                // Normally, the controller should have been updated both tokens in the same message,
                // but because we check entitlement token validity separately, we need to retry in case it's the controller was busy
                if (ShouldUpdateEntitlementToken())
                {
                    try
                    {
                        // A reply with no tokens ends the session and skips the certificate steps.
                        if (_controllerApi.UpdateEntitlementTokens().Tokens.Count == 0)
                        {
                            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                            return;
                        }

                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                    catch (HttpUnauthorizedException)
                    {
                        // Claims work already ran in this run, so the new claims token is
                        // requested on the next run.
                        _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                        Log.Info($"Entitlement token request to controller '{controllerUrl}' has been rejected. Claims token will be updated.");
                        _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                    catch (Exception e) when (!_isService && _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired && (e is IOException || e is HttpException))
                    {
                        _tokenUpdateRetriesLeft--;

                        if (_tokenUpdateRetriesLeft <= 0)
                        {
                            Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                        }

                        throw;
                    }
                }

                // Ok to check next ca-certificate
                if (ShouldCheckNextCaCertificate())
                {
                    // Runs after the token steps so it uses the claims token current at this
                    // point.
                    _certificateProvider.RetrieveNextCaCertificate(controllerUrl, _controllerApi.CoreApi,
                        _tokenProvider.ClaimsToken);
                    _checkNextCaCertificate = false;
                }


                // Needs a claims token that is not Expired; fetched when no VPN certificate exists
                // or an update is forced.
                if (ShouldUpdateVpnCertificate())
                {
                    _controllerApi.UpdateVpnCertificate(_controllerUrl);
                }
            }
        }

        /// <summary>
        /// True only before initialization and once both a controller URL and a CA certificate are
        /// available.
        /// </summary>
        private bool ShouldInitialize()
        {
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        /// <summary>
        /// Only a pending RefreshClaimsToken qualifies; no refresh is made before initialization or
        /// without a provider.
        /// </summary>
        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        /// <summary>
        /// Also reached in the same run after a failed refresh has switched the state to
        /// UpdateClaimsToken.
        /// </summary>
        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// Requires an existing claims token, since entitlement requests are made with it.
        /// </summary>
        private bool ShouldUpdateEntitlementToken()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }
        
        /// <summary>
        /// The forced-update flag is only read here; nothing in this class clears it after the
        /// update.
        /// </summary>
        private bool ShouldUpdateVpnCertificate()
        {
            return _controllerApi.IsInitialized
                   && (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                   && _tokenProvider.ClaimsToken != null
                   && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
        }
        /// <summary>
        /// Needs initialization and a claims token; the flag itself is cleared after each
        /// retrieval.
        /// </summary>
        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }
    }
}
