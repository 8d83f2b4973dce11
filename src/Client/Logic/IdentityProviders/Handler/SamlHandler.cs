/*
 * Renews a SAML token. It starts a local HTTP listener on a fixed port and opens the provider's
 * redirect URL in the browser. When the token is posted back, it stores the SAMLResponse on the
 * provider and calls done. With the UI on, a RenewSamlTokenAction is shown first, and each submit
 * of it starts the listening. The running listener lives in _samlListener until a token arrives, a
 * cleanup runs or a new submit replaces it.
 */
using System;
using System.Diagnostics;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class SamlHandler : ProviderHandler
    {
        private readonly IActionCenterProvider _actionCenter;
        /// <summary>
        /// Every listen binds this same port, which is why a running listener is disposed before a
        /// new one starts.
        /// </summary>
        private const int SamlPort = 29001;
        private HttpServer _samlListener;
        private IAction _action;

        public SamlHandler(SamlProvider provider, IActionCenterProvider actionCenter) : base(provider)
        {
            _actionCenter = actionCenter;
        }

        /// <summary>
        /// Removes the UI action from the action center, which finishes it, and stops the listener.
        /// CleanTokenRenewal below stops only the listener and leaves the action listed.
        /// </summary>
        public override void CleanUp()
        {
            _actionCenter.RemoveRequest(_action);
            CleanUpSamlListener();
        }

        public override void CleanTokenRenewal()
        {
            CleanUpSamlListener();
        }

        private void CleanUpSamlListener()
        {
            _samlListener?.Dispose();
            _samlListener = null;
        }

        /// <summary>
        /// done is called at once when the provider is not a SAML provider or the redirect URL
        /// fails the check. Otherwise it is called when the token arrives or the listener cannot
        /// start.
        /// </summary>
        public override void RenewToken(int timeLeft, Action done, bool useUi = true)
        {
            if (!(Provider is SamlProvider samlProvider))
            {
                done();
                return;
            }

            // && binds tighter than ||, so this rejects a URL that does not parse as absolute, or
            // one whose scheme is neither http nor https.
            if (!Uri.TryCreate(samlProvider.RedirectUrl, UriKind.Absolute, out var redirectUri) ||
                redirectUri.Scheme != Uri.UriSchemeHttp &&
                redirectUri.Scheme != Uri.UriSchemeHttps)
            {
                Log.Error($"SAML provider has redirected to a non-http string. Cancelling. Url: {samlProvider.RedirectUrl}");
                done();
                return;
            }

            if (useUi)
            {
                _action = new RenewSamlTokenAction(Provider.Name, timeLeft);
                // Re-requesting input puts the action back into WaitingForUserInput and clears the
                // shown error, so the user can submit again and restart the listener.
                _action.OnUserInput += () =>
                {
                    if (_samlListener != null)
                    {
                        CleanUpSamlListener();
                    }
                    ListenToken(samlProvider, done);
                    _action.ErrorMessage = null;
                    _actionCenter.RequestNewInput(_action);
                };
                _actionCenter.RequestNewInput(_action);
            }
            else
            {
                ListenToken(samlProvider, done);
            }
        }

        /// <summary>
        /// Errors are shown only through a UI action; without one they are not displayed.
        /// </summary>
        public override void DisplayErrorMessage(ErrorMessage error)
        {
            if (_action != null)
            {
                _action.ErrorMessage = error;
                _actionCenter.RequestNewInput(_action);
            }
        }

        protected virtual void ListenToken(SamlProvider provider, Action done)
        {
            Log.Info("Starting HTTP Server to receive SAML token.");
            var samlService = new SamlService();
            // Only the token's length is logged, not the token. done runs before the listener is
            // disposed.
            samlService.OnSamlTokenReceived += token =>
            {
                Log.Info("Received SAML token. Will send it to controller.");
                Log.Debug($"SAML Token length: {token.SAMLResponse?.Length ?? 0}");
                // Save token to Provider
                provider.Token = token.SAMLResponse;
                done();
                CleanUpSamlListener();
            };
            var samlListener = RestServerFactory.CreateWwwFormRestServer(SamlPort, samlService);
            // _samlListener is set only after Start succeeds. On a SocketException the new
            // listener and any stored one are disposed, done is called so the caller is not left
            // waiting, and the browser is not opened.
            try
            {
                samlListener.Start();
                _samlListener = samlListener;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Log.Error($"SamlListener returned exception on start {ex}, cleaning saml listeners");
                samlListener?.Dispose();
                CleanUpSamlListener();
                done();
                return;
            }
            Log.Info($"Starting the browser to {provider.RedirectUrl}.");
            OpenBrowserAndNavigate(provider.RedirectUrl);
        }

        /// <summary>
        /// Virtual so the browser launch can be replaced. Without a browser on the machine (no
        /// xdg-open) the user opens the logged URL and the listener keeps waiting.
        /// </summary>
        protected virtual void OpenBrowserAndNavigate(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Log.Warn($"No browser could be started. Open {url} to continue.");
            }
        }

        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordSamlAction(Provider.Name, message, remedyProperties);
        }
    }
}
