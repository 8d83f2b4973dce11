/*
 * Tracks the controller URL the user typed or the configuration supplies, normalizes it to a Uri,
 * and reports it back with its error and saved-URL state. SubmitResponse and ServiceResponse both
 * normalize the raw string with UrlFormatter and pass through the private Submit. That method
 * stores the display string, the Uri and the clear flag before calling the inherited Submit. A
 * stored CA fingerprint is dropped whenever the user-facing form of the URL changes.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ControllerUrlAction : LoginAction<LiveControllerUrlContract>
    {
        public string ControllerUrlDisplayString { get; set; }
        public ErrorMessage ControllerErrorMessage { get; set; }
        public bool ClearControllerUrl { get; set; }
        public bool HasSavedUrl { get; set; }
        public string CaFingerprint { get; set; }

        protected override void SubmitResponse(LiveControllerUrlContract contract)
        {
            Log.Trace("[FeedTask: controllerUrlAction]");
            Log.Debug($"controllerUrl '{contract.InputtedControllerUrl}'");

            var newControllerUrl = UrlFormatter.NormalizedControllerUrl(contract.InputtedControllerUrl);
            Submit(newControllerUrl, contract.InputtedControllerUrl, contract.ClearControllerUrl);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // Merges the base ErrorMessage with the controller-specific one.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, ControllerErrorMessage);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            var inputtedControllerUrl = configurationManager.ServiceControllerUrl;

            var newControllerUrl = UrlFormatter.NormalizedControllerUrl(inputtedControllerUrl);

            // The configuration path never asks for the saved URL to be cleared.
            Submit(newControllerUrl, inputtedControllerUrl, false);
        }

        private void Submit(Uri newControllerUrl, string inputtedString, bool clearControllerUrl)
        {
            // This compares the old ControllerUrl with the new one, so it must run before
            // ControllerUrl is overwritten below. The fingerprint is discarded only when the two
            // userified forms differ.
            if (UrlFormatter.UserifyControllerUrl(ControllerUrl) != UrlFormatter.UserifyControllerUrl(newControllerUrl))
            {
                CaFingerprint = null;
            }
            // The raw input is kept rather than the normalized Uri. LoginAction.CreateContract
            // only derives InputtedControllerUrl from ControllerUrl when this string is null.
            ControllerUrlDisplayString = inputtedString;
            ControllerUrl = newControllerUrl;
            ClearControllerUrl = clearControllerUrl;
            Submit();
        }

        protected override LiveControllerUrlContract CreateLoginContract()
        {
            Log.Debug("[Contract: controllerUrlAction]");
            return new LiveControllerUrlContract
            {
                InputtedControllerUrl = ControllerUrlDisplayString,
                SavedUrl = HasSavedUrl,
                ControllerUrlErrorMessage = ErrorMessage.HasError(ControllerErrorMessage) ? ControllerErrorMessage.Message : null,
                ClearControllerUrl = ClearControllerUrl
            };
        }
    }
}
