/*
 * Checks the action center's pending-input queue and its consumer notifications: asking for the
 * same action twice keeps one entry, removing an action finishes it, a silent removal raises no
 * event, and a center with ShouldNotifyConsumer off stores actions and status but raises neither
 * event.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Xunit;

namespace Shared.Tests.Base
{
    public class ActionCenterTests
    {
        [Fact]
        public void QueueKeepsOneEntryPerActionAndFinishesRemovedOnes()
        {
            var center = new ActionCenter();
            var notified = 0;
            center.OnPendingConsumerActionsUpdated += () => notified++;
            var first = new DisplayMessageAction("one");
            var second = new DisplayMessageAction("two");

            center.RequestNewInput(first);
            first.Submit();
            // first is asked for, submitted and asked for again, yet the queue holds it once,
            // ahead of second, and its state is back to WaitingForUserInput; the three requests
            // leave notified at 3.
            center.RequestNewInput(first);
            center.RequestNewInput(second);
            Assert.Equal(new IAction[] { first, second }, center.GetPendingConsumerActions());
            Assert.Equal(ActionState.WaitingForUserInput, first.State);
            Assert.Equal(3, notified);

            // A silent removal marks the action Done but leaves notified at 3.
            center.RemoveRequest(first, silent: true);
            Assert.Equal(ActionState.Done, first.State);
            Assert.Equal(3, notified);

            // Removing by the contract type of second empties the queue, finishes second and
            // raises the fourth event.
            center.RemoveRequestWithType(second.CreateContract("1").Type);
            Assert.Empty(center.GetPendingConsumerActions());
            Assert.Equal(ActionState.Done, second.State);
            Assert.Equal(4, notified);
        }

        [Fact]
        public void MutedCenterStoresButDoesNotAnnounce()
        {
            var center = new ActionCenter { ShouldNotifyConsumer = false };
            var announced = 0;
            center.OnPendingConsumerActionsUpdated += () => announced++;
            // Both the update event and the status event count into announced, so 0 shows that
            // neither fired.
            center.OnConnectionStatus += _ => announced++;

            center.RequestNewInput(new DisplayMessageAction("m"));
            center.ConnectionStatus = ConnectionStatus.Connecting;

            Assert.Single(center.GetPendingConsumerActions());
            Assert.Equal(ConnectionStatus.Connecting, center.ConnectionStatus);
            Assert.Equal(0, announced);
        }
    }
}
