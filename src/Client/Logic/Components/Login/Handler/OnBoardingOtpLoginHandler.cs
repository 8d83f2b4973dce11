/*
 * Completes on-boarding with a second factor. CheckPrerequisites fetches the seed, and every later
 * step reads it, so it must run first. Showing a seed fills the action and, for push or FIDO2,
 * starts a background task. The task's end callback records the outcome under _lock and calls
 * RequireProcessing. HandleInput then takes that outcome, or validates a typed code, and on
 * success fetches the entitlement token before finishing LoggedIn. CleanUp raises _canceled, so
 * task endings that come later are dropped.
 */
using System;
using System.Runtime.ExceptionServices;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Wizard step for a device that must be on-boarded with a second factor: shows the seed the
    /// controller hands out (a TOTP secret to enrol, a RADIUS challenge) and checks the code, or
    /// waits for a push approval or FIDO2 in a task. The on-boarding cookie is stored by the check.
    /// </summary>
    public class OnBoardingOtpLoginHandler : LoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Guards _taskRunning, _taskEnded, _taskError and _canceled, which the task callbacks and
        /// HandleInput both touch.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly LoginData _loginData;
        private readonly IFIDO2Communication _fido2Communication;
        /// <summary>
        /// Replaced when the controller asks for a new RADIUS challenge.
        /// </summary>
        private IOtpSeed _seed;
        private PushOtpTask _pushTask;
        private FIDO2OtpTask _fido2Task;
        private bool _taskRunning;
        /// <summary>
        /// _taskEnded and _taskError hand one task outcome to HandleInput, which resets them after
        /// reading.
        /// </summary>
        private bool _taskEnded;
        private Exception _taskError;
        /// <summary>
        /// Also passed by reference into typed-code validation.
        /// </summary>
        private bool _canceled;

        public OnBoardingOtpLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, IFIDO2Communication fido2Communication) : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _loginData = loginData;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// If no seed can be obtained, the wizard returns to the selected provider.
        /// </summary>
        public override LoginState StateToFixPrerequisites => LoginState.SelectedProvider;

        /// <summary>
        /// Asks the controller for the seed, sending the primary credentials again.
        /// </summary>
        public override void CheckPrerequisites()
        {
            // ShowSeed dereferences _seed, so this must run before DefaultActionData.
            _seed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // A second factor is always required, so this step never completes by itself.
            return false;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.IdentityProviderName = _loginData.IdentityProvider?.DisplayName;
            action.ControllerUrl = _loginData.ControllerUrl?.Url;
            ShowSeed(action);
        }

        private void ShowSeed(OnBoardingOtpAction action)
        {
            // The as-casts give null for other seed kinds, so the TOTP fields are null for push or
            // FIDO2.
            var totp = _seed as OtpSeed;
            var fido2 = _seed as FIDO2Otp;
            // The seed's own message wins; the fallback is the message the login step saved from
            // OnBoardingOtpException.
            action.Message = _seed.Message ?? _loginData.OnBoardingOtpMessage;
            action.Secret = totp?.Secret;
            action.Barcode = totp?.Barcode;
            action.OtpAuthUrl = totp?.OtpAuthUrl;
            action.Push = _seed is PushOtp;
            action.FIDO2 = fido2 != null;
            action.IsFIDO2RegistrationFlow = fido2?.IsRegistration ?? false;
            // Cleared so that a seed shown again, as after a RADIUS reinit, does not keep the old
            // code.
            action.Otp = null;
            StartTask(action);
        }

        /// <summary>
        /// Push and FIDO2 need no typed code: a task gets the answer and wakes the step.
        /// </summary>
        private void StartTask(OnBoardingOtpAction action)
        {
            action.WaitingPush = _seed is PushOtp;
            lock (_lock)
            {
                // Set before the task starts, so a fast callback clearing it cannot be overwritten
                // afterwards.
                _taskRunning = _seed is PushOtp || _seed is FIDO2Otp;
            }

            if (_seed is PushOtp)
            {
                // Push uses the same validation with an empty code. The first callback reports
                // success as a null error, and the second forwards the exception.
                _pushTask = new PushOtpTask((ref bool canceled) => _controllerLoginApi.ValidateOnBoardingOtp(_seed, "", ref canceled),
                    () => OnTaskEnded(null), OnTaskEnded);
                _pushTask.Start();
            }
            else if (_seed is FIDO2Otp)
            {
                _fido2Task = new FIDO2OtpTask(_fido2Communication, OnTaskEnded);
                _fido2Task.Start();
            }
        }

        private void OnTaskEnded(Exception error)
        {
            lock (_lock)
            {
                // After CleanUp, outcomes are dropped and no processing is requested.
                if (_canceled)
                {
                    return;
                }

                _taskRunning = false;
                _taskEnded = true;
                _taskError = error;
            }

            RequireProcessing();
        }

        protected override string AutoLoginText(OnBoardingOtpAction action)
        {
            return null;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            action.PinErrorMessage = null;
            action.ExtraMessage = null;
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            bool taskRunning, taskEnded;
            Exception taskError;
            lock (_lock)
            {
                // The outcome is read and reset in one locked block, so it is handled at most
                // once.
                taskRunning = _taskRunning;
                taskEnded = _taskEnded;
                taskError = _taskError;
                _taskEnded = false;
                _taskError = null;
            }

            try
            {
                if (taskError != null)
                {
                    // Rethrows with the original stack, so task failures reach the same catches as
                    // typed codes. For example, a rejected push that fails with
                    // ErrorMessageException sets PinErrorMessage and clears WaitingPush.
                    ExceptionDispatchInfo.Throw(taskError);
                }

                // An outcome without an error means push or FIDO2 succeeded, so no code is
                // validated.
                if (!taskEnded)
                {
                    // Push and FIDO2 take no typed code: a submit after a failure tries again, one
                    // while the task runs changes nothing.
                    if (_seed is PushOtp || _seed is FIDO2Otp)
                    {
                        if (!taskRunning)
                        {
                            StartTask(action);
                        }
                        RequestNewInput(action);
                        return;
                    }

                    // Typed codes are checked synchronously; action.Otp may be null.
                    _controllerLoginApi.ValidateOnBoardingOtp(_seed, action.Otp, ref _canceled);
                }

                // Runs after every successful second factor, before LoggedIn is reported.
                _controllerLoginApi.RetrieveEntitlementToken(_loginData);
            }
            catch (RadiusReinitializeException e)
            {
                Log.Info("The RADIUS challenge is no longer valid; asking for a new one.");
                try
                {
                    _seed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException f)
                {
                    // If even a fresh seed cannot be had, the wizard goes back to provider choice
                    // and shows the error.
                    Finish(new LoginHandlerResult(LoginState.SelectedProvider, f.UiError.IfGlobalOtherwiseLocalError()));
                    return;
                }

                // Refills the action from the new seed and starts a task again if it is push or
                // FIDO2.
                ShowSeed(action);
                action.ExtraMessage = e.ServerMessage;
                RequestNewInput(action);
                return;
            }
            catch (HttpPreconditionFailedException)
            {
                // Ends on-boarding with a general failure message instead of showing the form
                // again.
                Finish(new LoginHandlerResult(LoginState.SelectedProvider, new ErrorMessage(DisplayMessages.OnBoardingFailedError)));
                return;
            }
            catch (ErrorMessageException e)
            {
                Log.Info($"On-boarding with a second factor has failed: {e.Message}");
                action.PinErrorMessage = e.UiError.LocalError;
                action.ErrorMessage = e.UiError.GlobalError;
                action.ExtraMessage = e.UiError.ExtraMessage;
                // Stops the waiting display once a push has failed.
                action.WaitingPush = false;
                RequestNewInput(action);
                return;
            }

            Finish(LoginState.LoggedIn);
        }

        /// <summary>
        /// A push approved after this only stores the on-boarding cookie.
        /// </summary>
        protected override void CleanUp()
        {
            lock (_lock)
            {
                // Taken under the lock so that OnTaskEnded sees the flag.
                _canceled = true;
            }

            // The task fields are null when the seed was never push or FIDO2.
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
            }

            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
            }
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Finish(LoginState.SelectedProvider);
        }
    }
}
