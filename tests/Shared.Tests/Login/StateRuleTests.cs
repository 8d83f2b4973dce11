/*
 * Checks which state changes DoTransition accepts, on business logic built from file-backed
 * configuration in a temporary folder. Idle may move only to logging in; logging in refuses
 * disconnecting and idle, logged in refuses logging in, and disconnecting refuses logged in.
 */
using System;
using System.IO;
using Shared.Client.App.Configuration;
using Shared.Client.Logic;
using Shared.Host;
using Shared.Service;
using Xunit;

namespace Shared.Tests.Login
{
    public class StateRuleTests
    {
        [Fact]
        public void OnlyTheWizardOrderOfStatesIsAccepted()
        {
            var data = Path.Combine(Path.GetTempPath(), "states-" + Guid.NewGuid().ToString("N"));
            var configuration = new AppConfiguration(new FileSettingsManager(data), new FileSecureStorage(data));
            var logic = new LogicFactory(configuration, new TunCommunicationFactory("127.0.0.1:1")).CreateBusinessLogic(true);

            // idle is reused only across the refused calls, and the accepted move to
            // LoggingInState is the last call made on it.
            var idle = new IdleState(logic);
            Assert.False(idle.DoTransition(new LoggedInState(logic, 1)));
            Assert.False(idle.DoTransition(new DisconnectingState(logic)));
            Assert.True(idle.DoTransition(new LoggingInState(logic)));

            var loggingIn = new LoggingInState(logic);
            Assert.False(loggingIn.DoTransition(new DisconnectingState(logic)));
            Assert.False(loggingIn.DoTransition(new IdleState(logic)));
            Assert.False(new LoggedInState(logic, 1).DoTransition(new LoggingInState(logic)));
            Assert.False(new DisconnectingState(logic).DoTransition(new LoggedInState(logic, 1)));
            logic.Shutdown();
        }
    }
}
