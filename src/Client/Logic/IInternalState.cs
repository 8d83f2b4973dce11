/*
 * Contract for a logic state: its connection status, transition attempts and time-driven
 * processing.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }
        bool DoTransition(IInternalState newState);
        void Process(Time currentTime);
    }
}
