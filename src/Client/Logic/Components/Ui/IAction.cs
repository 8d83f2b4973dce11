/*
 * Declares a request shown to the user: CreateContract builds its LiveActionContract for an id,
 * and SubmitResponse takes the reply. Submit, Cancel, Finish and WaitForUserInput drive its
 * ActionState, alongside events for state updates, input and cancellation, and error-message
 * accessors.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui
{
    public interface IAction
    {
        Type ContractType { get; }
        event System.Action OnStateUpdated;
        event OnUserInputDelegate OnUserInput;
        event OnCancelDelegate OnCancel;
        ActionState State { get; }
        ErrorMessage ErrorMessage { get; set; }
        LiveActionContract CreateContract(string id);
        bool HasError();
        List<ErrorMessage> GetErrorMessages();
        void Finish();
        void Submit();
        void Cancel();
        void WaitForUserInput();
        void SubmitResponse(LiveActionContract response);
        void ResetEvents();
    }
}
