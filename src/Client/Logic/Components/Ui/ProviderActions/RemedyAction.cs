/*
 * The base for remedy steps. It holds the message and the changed, processing and success-check
 * flags. CreateContract asks the subclass for its contract and then stamps Changed and Processing
 * onto it. ShowSuccessfulCheck is not copied here; each subclass passes it itself when building
 * its contract.
 */
using Shared.Client.Logic.Components.Ui.Actions;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class RemedyAction<TContract> : Action<TContract>, IRemedyAction where TContract : LiveRemedyActionContract
    {
        public string Message { get; set; }
        public bool Changed { get; set; }
        public bool Processing { get; set; }
        public bool ShowSuccessfulCheck { get; set; }

        /// <summary>
        /// The parameterless constructor leaves Message null.
        /// </summary>
        protected RemedyAction() : this(null)
        {
        }

        protected RemedyAction(string message)
        {
            Message = message;
        }
        internal override TContract CreateContract()
        {
            TContract liveRemedyActionContract = CreateRemedyContract();
            // These assignments overwrite any values the subclass set on the contract.
            liveRemedyActionContract.Changed = Changed;
            liveRemedyActionContract.Processing = Processing;
            return liveRemedyActionContract;
        }

        protected abstract TContract CreateRemedyContract();
    }
}
