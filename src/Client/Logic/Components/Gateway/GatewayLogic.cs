/*
 * Drives the connection and token exchange with one gateway, advanced by repeated calls to Process
 * from an outer loop. Process only works when the reconnect timeout has run out. It then replaces
 * the control channel client when that client is absent or disconnected, and steps a small state
 * machine (_tokenAction) that logs in and then pushes token updates. Across calls it polls the
 * asynchronous request handlers until their results are collected. Token events from the provider
 * and the untrusted-claims consumer flag new tokens, so a later step sends an update. Exceptions
 * raised during a step are mapped to changes in token validity, token action or timeout, and
 * Dispose unsubscribes the events.
 */
using System;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        public LogicStatus Status { get; private set; }
        public string GatewayName { get; }

        /// <summary>
        /// Nothing means no request is due, Login means the next connected step begins a login
        /// carrying all tokens, and Update means it begins an update-tokens request.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        /// <summary>
        /// Extra buffer added to the reconnect timeout after an incompatible-API error, which
        /// delays the next attempt beyond the normal backoff.
        /// </summary>
        private const int TimeoutOnApiIncompatible = 30;

        private IControlChannelClient _controlChannelClient;
        /// <summary>
        /// A non-null handler means a request was begun and is still being polled; it is dropped
        /// when its result is collected or when a new client is created.
        /// </summary>
        private IControlChannelRequestHandler<bool> _loginRequestHandler = null;
        private IControlChannelRequestHandler<bool> _updateTokensRequestHandler = null;
        /// <summary>
        /// Starts at Login so the first connected step logs in.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        /// <summary>
        /// While true, ProcessApis will not begin a login; it is set after a claims-token exception
        /// and cleared when the provider delivers a new claims token.
        /// </summary>
        private bool _waitingClaimsTokenUpdate = false;
        /// <summary>
        /// Set by every token event and reset when a login or update request is begun, so it is
        /// true only for tokens that arrived after the current request went out.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest = false;

        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly Timeout _controlChannelReconnectTimeout;
        private readonly string _siteName;
        private readonly string _gatewayDebugString;

        public GatewayLogic(string siteName, string gatewayName, IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedTokenConsumer, Timeout increasingTimeout)
        {
            _siteName = siteName;
            GatewayName = gatewayName;
            _tokenProvider = tokenProvider;
            // Used only in log messages; it is null when the factory has no URL.
            _gatewayDebugString = controlChannelFactory.ControlChannelUrl?.Host;
            _controlChannelFactory = controlChannelFactory;
            _controlChannelReconnectTimeout = increasingTimeout;
            _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;

            // CleanUp removes the same three handlers, so an instance keeps receiving these events
            // until it is disposed.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;

            _untrustedTokenConsumer = untrustedTokenConsumer;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
        }

        public void AddTimeoutBuffer(int timeout)
        {
            _controlChannelReconnectTimeout.AddTimeoutBuffer(timeout);
        }

        public void ChangeTimeoutBehavior(Timeout.Behavior behavior)
        {
            _controlChannelReconnectTimeout.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Only the action changes: the current client and any pending login handler are kept, and
        /// the login still waits for a connected client and no pending claims-token refresh.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Dropping the update handler abandons any update in flight, so the next one is begun with
        /// the newest tokens. A pending Login is left alone because a login already sends all three
        /// tokens, and the flag makes ProcessApis follow it with an update.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            if (claimsToken == null)
            {
                return;
            }

            Log.Info($"New claims token [{claimsToken.Info.TokenId}] supplied for gateway '{_gatewayDebugString}'. Will send it.");
            NewTokenArrived();
            // Clearing this releases a login that was held back after
            // ClaimsTokenNeedsRefreshException or NewClaimsTokenRequiredException.
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            // Updates are ignored while the entitlement tokens are marked Expired, which Process
            // sets when the gateway rejects them.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired || authorizationData == null)
            {
                return;
            }

            Log.Info($"New entitlement token supplied for gateway '{_gatewayDebugString}'. Will send it.");
            NewTokenArrived();
        }

        private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken)
        {
            if (untrustedClaimsToken == null)
            {
                return;
            }

            Log.Info($"New device claims supplied for gateway '{_gatewayDebugString}'. Will send it.");
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// The factory is cleaned up before the client is disposed, in the same order as the
        /// reconnect path in ProcessInternal.
        /// </summary>
        private void CleanUp()
        {
            if (_controlChannelClient != null)
            {
                Log.Debug($"Disposing control channel client");
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        public void Process(Time currentTime)
        {
            // Calls made before the timeout runs out do nothing, which spaces out both polling and
            // retries.
            if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timeout is re-armed before the step, so a Failed result or any caught
                // exception leaves it running and the next attempt waits for it.
                _controlChannelReconnectTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                ProcessResult processResult = ProcessInternal();
                // Continue counts as not failed as well: for example, a login whose handler has no
                // result yet returns Continue, turns the timeout Inactive and leaves Status
                // unchanged, and only Success sets Idle.
                if (processResult != ProcessResult.Failed)
                {
                    _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;

                    if (processResult == ProcessResult.Success)
                    {
                        Status = LogicStatus.Idle;
                    }

                    return;
                }
            }
            catch (ClaimsTokenNeedsRefreshException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' could not process the claims token. Will refresh the token. Reason: {e.Message}");
                // Unlike Expired, NeedsRefresh does not stop ProcessInternal; the client stays in
                // place and the login simply waits for HandleClaimsTokenUpdated.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the claims token. Will get a new claims token from controller. Reason: {e.Message}");
                // With both marked Expired, ProcessInternal returns Failed on every step for as
                // long as either stays Expired.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the entitlement token. Will get new entitlement tokens from controller. Reason: {e.Message}");
                // The token action is left unchanged, and HandleEntitlementTokensUpdated ignores
                // updates while this stays Expired.
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version [{e.Message}] with gateway '{_gatewayDebugString}'.");
                // This is added on top of the timeout that was re-armed before the step.
                _controlChannelReconnectTimeout.AddTimeoutBuffer(TimeoutOnApiIncompatible);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' does not recognize us.");
                // Turning the timeout Inactive stops the armed backoff from delaying the retry,
                // and unlike the token exceptions the new login uses the current tokens without
                // waiting for a refresh.
                _controlChannelReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (System.IO.IOException e)
            {
                // Only logged; the timeout armed before the step provides the retry.
                Log.Warn($"Connection/request to gateway '{_gatewayDebugString}' failed. {e.Message}");
            }
            catch (Exception e) when (e is UntrustedClaimsTokenInvalidException || e is OperationFailedException)
            {
                Log.Error($"Connection to gateway '{_gatewayDebugString}' failed due to '{e.Message}'");
            }

            // Reached after a Failed result and after every caught exception.
            Status = LogicStatus.Working;
        }

        private ProcessResult ProcessInternal()
        {
            // No connection work is done while either token set is Expired; returning Failed keeps
            // the backoff timeout armed.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient != null && _controlChannelClient.Connection == Connection.Disconnected)
            {
                Log.Warn($"Gateway connection to '{_gatewayDebugString}' is lost. Will reconnect.");
                // A disconnected client is torn down here and replaced in the same call by the
                // block below.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }

            if (_controlChannelClient == null)
            {
                Log.Info($"Creating a new gateway connection to '{_gatewayDebugString}'.");

                try
                {
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (System.IO.IOException e)
                {
                    Log.Error($"Connection problem with gateway '{_gatewayDebugString}'. Reason: {e.Message}");
                    return ProcessResult.Failed;
                }

                // A new client starts a new session, so handlers from the old one are dropped and
                // a login is forced even if an update was pending.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);
        }

        private bool ControlChannelConnected()
        {
            // Only Connected counts: a client in any other state is kept, but no request is begun
            // and ProcessApis returns Success.
            return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
        }

        /// <summary>
        /// The login phase and the update phase can both run in one call. If a token arrives while
        /// a login is in flight, a successful login moves the action to Update, and the update is
        /// begun at once, usually returning Continue until its handler has a result.
        /// </summary>
        private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult loginResult = HandleLoginRequest(controlChannelClient);
                if (loginResult != ProcessResult.Aborted)
                {
                    if (loginResult == ProcessResult.Failed)
                    {
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the login request.");
                    }

                    // Continue means the login is still being polled; Failed leaves the action at
                    // Login, so the next attempt after the timeout begins a fresh login.
                    if (loginResult != ProcessResult.Success)
                    {
                        return loginResult;
                    }

                    Log.Info($"Successfully logged into gateway '{_gatewayDebugString}'.");
                }

                // HandleLoginRequest also returns Success when there is no claims token and no
                // request was sent. The action then becomes Nothing, and a later token event moves
                // it to Update, not Login.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                _tokenAction = TokenActions.Update;
            }

            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                ProcessResult updateTokensResult = HandleUpdateTokensRequest(controlChannelClient);
                if (updateTokensResult != ProcessResult.Aborted)
                {
                    if (updateTokensResult == ProcessResult.Failed)
                    {
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the update-tokens request.");
                    }

                    if (updateTokensResult != ProcessResult.Success)
                    {
                        return updateTokensResult;
                    }

                    Log.Info($"Successfully updated tokens on gateway '{_gatewayDebugString}'.");
                    if (_hasIncomingTokenDuringRequest)
                    {
                        // Returning Continue keeps the action at Update, so the next step begins
                        // another update that carries the newer tokens.
                        return ProcessResult.Continue;
                    }
                }

                // Reached after a successful update with no newer token, and after Aborted (no
                // tokens at all); both end the update phase.
                _tokenAction = TokenActions.Nothing;
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// Begins a login once, then polls the same handler on each later call until its result is
        /// collected.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            if (_loginRequestHandler == null && !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                return ProcessResult.Success; // Have no tokens, must wait until tokens arrive
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // The field is cleared before GetResult, so if GetResult throws, the next login begins
            // a new request instead of rereading this handler.
            IControlChannelRequestHandler<bool> handler = _loginRequestHandler;
            _loginRequestHandler = null;
            return handler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            UntrustedClaimsToken untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);

            // Only the claims token is required for a login; the untrusted claims and the
            // entitlement token are passed on as they are, including null.
            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info($"Logging in to gateway '{_gatewayDebugString}'.");
            // Reset at the moment the request goes out, so only tokens arriving after this point
            // trigger a follow-up update.
            _hasIncomingTokenDuringRequest = false;

            requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }

        /// <summary>
        /// Mirrors HandleLoginRequest, except that having no tokens gives Aborted, and ProcessApis
        /// treats Aborted as the end of the update phase.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null && !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted; // Have no tokens, must wait until tokens arrive
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler<bool> handler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            return handler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            UntrustedClaimsToken untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);

            // An update is sent when any one of the three tokens exists; the missing ones are
            // passed as null.
            if (claimsToken == null && untrustedClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info($"Updating tokens at gateway '{_gatewayDebugString}'.");
            _hasIncomingTokenDuringRequest = false;

            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }
    }
}
