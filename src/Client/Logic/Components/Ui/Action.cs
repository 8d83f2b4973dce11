/*
 * Base for one pending user-facing action: it tracks an ActionState, raises events when that state
 * changes, and turns itself into a LiveActionContract for the consumer. Subclasses only build the
 * typed contract and handle the typed response. A consumer's reply comes back through the untyped
 * SubmitResponse, which casts it to TContract before passing it on. Submit, Cancel, Finish and
 * WaitForUserInput all go through the private State setter, so subscribers see every real
 * transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public abstract class Action<TContract> : IAction where TContract : LiveActionContract
    {
        /// <summary>
        /// The constructor writes WaitingForUserInput straight into this field, so no events fire
        /// for the starting state.
        /// </summary>
        private ActionState _state;

        public Type ContractType => typeof(TContract);

        public event Action OnStateUpdated;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;

        public ActionState State
        {
            get => _state;
            // Setting the current state again does nothing. A real change raises OnStateUpdated
            // first, then OnUserInput, but only when the new state is UserInputReceived.
            private set
            {
                if (_state == value)
                {
                    return;
                }

                _state = value;
                OnStateUpdated?.Invoke();

                if (_state == ActionState.UserInputReceived)
                {
                    OnUserInput?.Invoke();
                }
            }
        }

        public ErrorMessage ErrorMessage { get; set; }

        protected Action()
        {
            _state = ActionState.WaitingForUserInput;
        }

        /// <summary>
        /// The error text is empty when ErrorMessage is null or blank. HasError can still be true,
        /// because subclasses may add more errors through GetErrorMessages.
        /// </summary>
        public LiveActionContract CreateContract(string id)
        {
            var contract = CreateContract();

            string errorMessage = ErrorMessage.HasError(ErrorMessage) ? ErrorMessage.ToString() : "";

            Log.Trace($"[Contract: errormessage '{errorMessage}']");
            contract.ErrorMessage = errorMessage;
            contract.Id = id;
            contract.HasError = HasError();

            return contract;
        }


        public bool HasError()
        {
            return GetErrorMessages().Any(ErrorMessage.HasError);
        }

        public virtual List<ErrorMessage> GetErrorMessages()
        {
            return new List<ErrorMessage> {ErrorMessage};
        }

        internal abstract TContract CreateContract();

        public void Finish()
        {
            State = ActionState.Done;
        }

        public void Submit()
        {
            State = ActionState.UserInputReceived;
        }

        /// <summary>
        /// OnCancel fires after the state events, and it fires even when the action was already
        /// Cancelled and the setter raised nothing.
        /// </summary>
        public void Cancel()
        {
            State = ActionState.Cancelled;
            OnCancel?.Invoke();
        }

        public void WaitForUserInput()
        {
            State = ActionState.WaitingForUserInput;
        }

        protected abstract void SubmitResponse(TContract contract);

        /// <summary>
        /// A response of another contract type is logged and dropped, not thrown, so the action's
        /// state stays unchanged.
        /// </summary>
        public void SubmitResponse(LiveActionContract response)
        {
            try
            {
                SubmitResponse((TContract) response);
            }
            catch (InvalidCastException ex)
            {
                Log.Error($"Not the expected contract type {typeof(TContract)}, was: {response.GetType()} - {ex.Message}");
            }
        }

        /// <summary>
        /// Only OnCancel and OnUserInput are cleared; OnStateUpdated subscribers stay attached.
        /// </summary>
        public void ResetEvents()
        {
            OnCancel = null;
            OnUserInput = null;
        }
    }
}
