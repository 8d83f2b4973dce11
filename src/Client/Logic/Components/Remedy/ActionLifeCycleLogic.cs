/*
 * Keeps a list of prompts fed by Consume (login consumables) and ConsumeRemedy (gateway remedies,
 * merged by key), and advances each one in Process on a snapshot of the list. A prompt is posted
 * once; the UI's input and cancel handlers only set flags, which the next Process reads. Cancel
 * removes the prompt with failure. An answer to a remedy is checked with the controller. An
 * accepted prompt stays for SuccessShownSeconds before removal. The RemedyCompleted callbacks
 * collected so far are called once with the outcome, and callers that join after acceptance also
 * get success. _prompts is the lock for the list and each prompt's callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Turns login consumables and gateway remedy requests into UI prompts, checks the answers
    /// with the controller on the logic thread (Process) and removes finished prompts. Requests
    /// arrive from any thread and are only queued there. A checked answer stays on screen with its
    /// success mark for a few seconds.
    /// </summary>
    public class ActionLifeCycleLogic : IRemedyConsumer
    {
        /// <summary>
        /// How long an accepted prompt keeps its success mark before Process removes it.
        /// </summary>
        private const double SuccessShownSeconds = 3;

        /// <summary>
        /// State of one prompt. Key and Remedy stay null for consumable prompts, which need no
        /// check.
        /// </summary>
        private class Prompt
        {
            public string Key;
            public IControlChannelAction Remedy;
            public IAction Action;
            public IAction Companion;
            public readonly List<RemedyCompleted> Callbacks = new List<RemedyCompleted>();
            public bool Posted;
            /// <summary>
            /// Set by the UI's input handler on another thread and cleared before each check; an
            /// answer given during a failed check is taken on a later pass.
            /// </summary>
            public volatile bool Answered;
            /// <summary>
            /// Set by the UI's cancel handler. It is also passed by reference to ValidateOtp, so a
            /// cancel during a push wait is seen there.
            /// </summary>
            public bool Canceled;
            public bool Accepted;
            public Time RemoveAt;
        }

        private readonly IActionCenterProvider _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IdentityProvider _identityProvider;
        private readonly List<Prompt> _prompts = new List<Prompt>();
        /// <summary>
        /// Texts already shown this session; the set only grows.
        /// </summary>
        private readonly HashSet<string> _messagesOfTheDay = new HashSet<string>();
        private readonly HashSet<string> _passwordWarnings = new HashSet<string>();

        public ActionLifeCycleLogic(IActionCenterProvider actionCenter, IRemedyActionHandler remedyActionHandler,
            IUntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory, IdentityProvider identityProvider)
        {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// A message of the day or password warning is shown once per text for this session (the
        /// controller sends the warning again with every claims token).
        /// </summary>
        public void Consume(List<IConsumable> consumables)
        {
            lock (_prompts)
            {
                // Null is treated as an empty list.
                foreach (var consumable in consumables ?? new List<IConsumable>())
                {
                    // HashSet.Add returns false for a text already seen, so a repeat adds no
                    // prompt; other consumable types are ignored.
                    if (consumable is MotdConsumable motd && _messagesOfTheDay.Add(motd.Message))
                    {
                        _prompts.Add(new Prompt { Action = new MessageOfTheDayAction(motd.Message) });
                    }
                    else if (consumable is PasswordWarningConsumable warning && _passwordWarnings.Add(warning.Message))
                    {
                        _prompts.Add(new Prompt { Action = new PasswordExpirationAction(warning.Message, warning.Expires) });
                    }
                }
            }
        }

        public void ConsumeRemedy(string siteName, string gatewayName, IControlChannelAction remedy, RemedyCompleted onCompleted)
        {
            var key = KeyOf(remedy);
            Log.Info($"Remedy '{key ?? remedy?.Type.ToString()}' asked by '{siteName}/{gatewayName}'.");
            // A null or unsupported remedy has no key and is failed at once.
            if (key == null)
            {
                onCompleted?.Invoke(false);
                return;
            }

            lock (_prompts)
            {
                // A request with an existing key joins that prompt. Example: two gateways asking
                // for the OTP of the same claim suffix share one prompt and both receive its
                // outcome.
                var prompt = _prompts.FirstOrDefault(p => p.Key == key);
                if (prompt == null)
                {
                    prompt = new Prompt { Key = key, Remedy = remedy };
                    _prompts.Add(prompt);
                }
                if (onCompleted != null)
                {
                    prompt.Callbacks.Add(onCompleted);
                }
            }
        }

        public void Process(Time currentTime)
        {
            List<Prompt> prompts;
            lock (_prompts)
            {
                // A snapshot lets Step run outside the lock, so Finish can remove entries and new
                // requests can be queued during a blocking check.
                prompts = _prompts.ToList();
            }

            foreach (var prompt in prompts)
            {
                try
                {
                    Step(prompt, currentTime);
                }
                catch (Exception e)
                {
                    Log.Error($"Remedy '{prompt.Key}' failed: {e.Message}");
                    // Any exception from a step, including one thrown by Build, ends the prompt
                    // with failure.
                    Finish(prompt, false);
                }
            }
        }

        private void Step(Prompt prompt, Time currentTime)
        {
            // The branch order gives cancel priority over acceptance, and acceptance over a new
            // answer.
            if (!prompt.Posted)
            {
                Post(prompt);
            }
            else if (prompt.Canceled)
            {
                (prompt.Action as OtpAction)?.StopTask();
                // Any running OTP task is stopped before the prompt is removed with failure.
                Finish(prompt, false);
            }
            else if (prompt.Accepted)
            {
                // Callers that joined after the check get their answer too.
                Complete(prompt, true);
                // Removal waits until the first Process at or after RemoveAt.
                if (currentTime >= prompt.RemoveAt)
                {
                    Finish(prompt, true);
                }
            }
            else if (prompt.Answered)
            {
                prompt.Answered = false;
                // Consumable prompts, display messages and actions that are not IRemedyAction
                // finish as success once answered, without a check.
                if (prompt.Remedy == null || prompt.Remedy is RemedyDisplayMessage || !(prompt.Action is IRemedyAction remedyAction))
                {
                    Finish(prompt, true);
                    return;
                }

                // The processing state is shown before Check, which runs on this thread and may
                // block; a push waits for the phone.
                remedyAction.Processing = true;
                _actionCenter.RequestNewInput(prompt.Action);
                var error = Check(prompt);
                remedyAction.Processing = false;
                // A cancel during the check is left for the Canceled branch on the next pass,
                // which removes the prompt.
                if (prompt.Canceled)
                {
                    return;
                }

                // A null error clears the one from an earlier attempt.
                prompt.Action.ErrorMessage = error;
                if (error == null)
                {
                    Log.Info($"Remedy '{prompt.Key}' accepted.");
                    remedyAction.ShowSuccessfulCheck = prompt.Accepted = true;
                    // Example: accepted at time t, the prompt is removed on the first Process at
                    // or after t + 3 seconds.
                    prompt.RemoveAt = currentTime + (TimePassed) SuccessShownSeconds;
                    Complete(prompt, true);
                }
                _actionCenter.RequestNewInput(prompt.Action);
            }
        }

        private void Post(Prompt prompt)
        {
            if (prompt.Action == null)
            {
                prompt.Action = Build(prompt);
            }

            var action = prompt.Action;
            // The handlers only set flags; all work happens in Process. Post runs once per prompt
            // because Posted is set below.
            action.OnUserInput += () => prompt.Answered = true;
            action.OnCancel += () => prompt.Canceled = true;
            if (prompt.Companion != null)
            {
                // The companion, such as seed setup information, is posted before the OTP prompt
                // itself.
                _actionCenter.RequestNewInput(prompt.Companion);
            }
            _actionCenter.RequestNewInput(action);
            prompt.Posted = true;
            // A push needs no typed answer: the check (waiting for the push) starts right away. An
            // answer the UI gave as soon as the prompt was posted is kept.
            if ((action as OtpAction)?.Push == true)
            {
                // Set after posting, so a true the UI already set stays true.
                prompt.Answered = true;
            }
        }

        private IAction Build(Prompt prompt)
        {
            switch (prompt.Remedy)
            {
                case RemedyDisplayMessage display:
                    return new DisplayMessageAction(display.Message);
                case RemedyReason reason:
                    return new ReasonAction(reason.ClaimSuffix, reason.Message);
                case RemedyEnterPassword password:
                    return (IAction) _providerHandlerFactory.CreateProviderHandler(_actionCenter, _identityProvider)
                        .CreateEnterPasswordAction(password.Message, password.RemedyProperties);
                case RemedyOtp otp:
                    var action = new OtpAction(otp.Message, otp.RemedyProperties)
                    {
                        RadiusState = otp.State,
                        Timeout = otp.Timeout,
                        Push = otp.Push,
                        FIDO2 = otp.FIDO2,
                        SendPassword = otp.SendPassword,
                        ExtraErrorMessage = otp.Error
                    };
                    if (otp.Seed)
                    {
                        // Without a seed the prompt cannot be built; the exception reaches
                        // Process, which removes the prompt with failure.
                        if (!_remedyActionHandler.InitializeOtpSeed(_identityProvider, otp.RemedyProperties?.ProviderId ?? Guid.Empty, out var seed))
                        {
                            throw new InvalidOperationException("no OTP seed from the controller");
                        }
                        // Setup information is shown only for an OtpSeed with a secret.
                        if (seed is OtpSeed totp && !string.IsNullOrEmpty(totp.Secret))
                        {
                            prompt.Companion = new OtpSeedInformationAction(totp.Message ?? otp.Message, totp.Secret, totp.Barcode, totp.OtpAuthUrl);
                        }
                        // The seed refines the remedy's values. Push and SendPassword are ORed in,
                        // so a seed can switch them on but never off.
                        action.RadiusState = (seed as RadiusChallenge)?.State ?? action.RadiusState;
                        action.Push |= seed is PushOtp;
                        action.SendPassword |= (seed as PushOtp)?.SendPassword ?? false;
                    }
                    return action;
                default:
                    // Unsupported remedy types fail through Process's catch.
                    throw new NotSupportedException(prompt.Remedy?.GetType().Name);
            }
        }

        /// <summary>
        /// Checks the user's answer; null means accepted.
        /// </summary>
        private ErrorMessage Check(Prompt prompt)
        {
            switch (prompt.Action)
            {
                case ReasonAction reason:
                    // A reason is recorded as a claim and accepted without asking the controller.
                    _untrustedClaimsHandler.AddReasonClaim(reason.ClaimsSuffix, reason.Reason);
                    return null;
                case OtpAction otp:
                    var request = new OtpRequestInformation
                    {
                        RemedyProperties = otp.RemedyProperties, Otp = otp.Otp, State = otp.RadiusState,
                        Push = otp.Push, FIDO2 = otp.FIDO2, SendPassword = otp.SendPassword
                    };
                    try
                    {
                        // Returning normally means accepted; errors come back as exceptions caught
                        // below.
                        _remedyActionHandler.ValidateOtp(_identityProvider, request, ref prompt.Canceled);
                        otp.ExtraErrorMessage = null;
                        return null;
                    }
                    catch (ErrorMessageException e)
                    {
                        // The extra text is kept with the returned error.
                        otp.ExtraErrorMessage = e.UiError.ExtraMessage;
                        return e.UiError.IfGlobalOtherwiseLocalError();
                    }
                    catch (RadiusReinitializeException e)
                    {
                        return new ErrorMessage(e.Message);
                    }
                default:
                    // Password prompts: credentials give a password, certificate prompts give
                    // signed data, and the field of the other kind stays null.
                    var info = new EnterPasswordInfo
                    {
                        RemedyProperties = (prompt.Remedy as RemedyEnterPassword)?.RemedyProperties,
                        Password = (prompt.Action as EnterPasswordCredentialsAction)?.Password,
                        SignedData = (prompt.Action as EnterPasswordCertificateAction)?.CreateSignedDataFunction?.Invoke()
                    };
                    // A rejection without an error of its own shows the invalid-password message.
                    return _remedyActionHandler.ValidateEnterPassword(info, out var error)
                        ? null
                        : error ?? new ErrorMessage(DisplayMessages.InvalidPassword);
            }
        }

        private void Complete(Prompt prompt, bool success)
        {
            List<RemedyCompleted> callbacks;
            lock (_prompts)
            {
                // The callbacks are copied and cleared under the lock, then called outside it.
                // Each runs exactly once, and a callback may call ConsumeRemedy without blocking.
                callbacks = prompt.Callbacks.ToList();
                prompt.Callbacks.Clear();
            }
            callbacks.ForEach(callback => callback(success));
        }

        private void Finish(Prompt prompt, bool success)
        {
            lock (_prompts)
            {
                // Removed from the list before the UI requests, so a concurrent ConsumeRemedy with
                // the same key starts a new prompt.
                _prompts.Remove(prompt);
            }
            _actionCenter.RemoveRequest(prompt.Companion);
            _actionCenter.RemoveRequest(prompt.Action);
            Complete(prompt, success);
        }

        private static string KeyOf(IControlChannelAction remedy)
        {
            switch (remedy)
            {
                // Keys combine the kind with the message or claim suffix. A missing
                // RemedyProperties gives "otp:" or "password:" alone, so such requests share one
                // prompt.
                case RemedyDisplayMessage display: return "message:" + display.Message;
                case RemedyOtp otp: return "otp:" + otp.RemedyProperties?.ClaimSuffix;
                case RemedyEnterPassword password: return "password:" + password.RemedyProperties?.ClaimSuffix;
                case RemedyReason reason: return "reason:" + reason.ClaimSuffix;
                default: return null;
            }
        }
    }
}
