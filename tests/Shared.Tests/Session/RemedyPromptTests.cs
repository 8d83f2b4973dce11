/*
 * Exercises ActionLifeCycleLogic against a real ActionCenter and UntrustedClaimsHandler, with the
 * nested Controller standing in for the remedy action handler. Each test hands in consumables or
 * remedies through Consume or ConsumeRemedy and then calls Process with a rising time value.
 * Pending actions are checked in the action center only after a Process call, and answers given to
 * an action are also checked after the next Process call. The callbacks passed to ConsumeRemedy
 * record the outcome reported for each gateway, so the tests can see when and how each request was
 * answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Xunit;

namespace Shared.Tests.Session
{
    public class RemedyPromptTests
    {
        /// <summary>
        /// Accepts the OTP "123456" only.
        /// </summary>
        private class Controller : IRemedyActionHandler
        {
            /// <summary>
            /// Never offers a seed: it returns false and sets the seed to null.
            /// </summary>
            public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
            {
                otpSeed = null;
                return false;
            }

            /// <summary>
            /// A rejected code is reported by throwing ErrorMessageException; the OTP test expects
            /// that message to show up on the pending action while the task stays open.
            /// </summary>
            public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
            {
                if (info.Otp != "123456")
                {
                    throw new ErrorMessageException("wrong code");
                }
            }

            /// <summary>
            /// Accepts every password and reports no error.
            /// </summary>
            public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
            {
                errorMessage = null;
                return true;
            }
        }

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts with its
        /// own action center, claims handler and logic.
        /// </summary>
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly UntrustedClaimsHandler _claims = new UntrustedClaimsHandler(
            new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(), new NullDeviceScriptHandler());
        private readonly ActionLifeCycleLogic _logic;

        public RemedyPromptTests()
        {
            // The logic shares _actionCenter and _claims with the tests, so its pending actions
            // and the claims token can be inspected directly.
            _logic = new ActionLifeCycleLogic(_actionCenter, new Controller(), _claims, null, null);
        }

        /// <summary>
        /// Builds a new filtered list on each call, so a list taken before Process does not reflect
        /// what that Process call changes.
        /// </summary>
        private List<T> Pending<T>() => _actionCenter.GetPendingConsumerActions().OfType<T>().ToList();

        [Fact]
        public void MessageOfTheDayIsShownOncePerText()
        {
            // A null batch is expected to be accepted without throwing.
            _logic.Consume(null);
            // The same text twice in one batch and again in the next batch is expected to give
            // exactly one message-of-the-day action, next to one password expiration action.
            _logic.Consume(new List<IConsumable> { new MotdConsumable("hello"), new MotdConsumable("hello") });
            _logic.Consume(new List<IConsumable> { new MotdConsumable("hello"), new PasswordWarningConsumable("expires", "2030-01-01") });
            _logic.Process(1.0);
            Assert.Single(Pending<MessageOfTheDayAction>());
            Assert.Single(Pending<PasswordExpirationAction>());

            // Once the message has been submitted, the next Process call is expected to remove it
            // from the pending list.
            Pending<MessageOfTheDayAction>()[0].Submit();
            _logic.Process(2.0);
            Assert.Empty(Pending<MessageOfTheDayAction>());

            // A text that was already shown and submitted is expected not to come back.
            _logic.Consume(new List<IConsumable> { new MotdConsumable("hello") });
            _logic.Process(3.0);
            Assert.Empty(Pending<MessageOfTheDayAction>());

            // A different text is expected to produce a new action carrying that text.
            _logic.Consume(new List<IConsumable> { new MotdConsumable("news") });
            _logic.Process(4.0);
            Assert.Equal("news", Pending<MessageOfTheDayAction>().Single().Message);
        }

        [Fact]
        public void SameRemedyFromTwoGatewaysGivesOnePromptAndAnswersBoth()
        {
            var outcomes = new List<string>();
            // Both gateways send the same site and claim suffix, so the test expects them to share
            // one prompt.
            _logic.ConsumeRemedy("site", "gw1", new RemedyReason { ClaimSuffix = "audit", Message = "Why?" }, ok => outcomes.Add("gw1:" + ok));
            _logic.ConsumeRemedy("site", "gw2", new RemedyReason { ClaimSuffix = "audit", Message = "Why?" }, ok => outcomes.Add("gw2:" + ok));
            _logic.Process(1.0);

            var prompt = Assert.Single(Pending<ReasonAction>());
            // No callback runs before the user answers.
            Assert.Empty(outcomes);

            // One answer completes both requests, and the callbacks run in the order the remedies
            // were consumed, each with true.
            prompt.SubmitReason("maintenance");
            _logic.Process(2.0);
            Assert.Equal(new[] { "gw1:True", "gw2:True" }, outcomes);
            Assert.True(prompt.ShowSuccessfulCheck);
            Assert.NotNull(_claims.UntrustedClaimsToken);

            // By time 10.0 the answered prompt is expected to have left the pending list.
            _logic.Process(10.0);
            Assert.Empty(Pending<ReasonAction>());
        }

        [Fact]
        public void WrongOtpIsShownOnTheTaskAndRightOneCompletes()
        {
            bool? outcome = null;
            // The callback sets outcome, so null means no answer yet, and true or false is the
            // reported result.
            _logic.ConsumeRemedy("site", "gw", new RemedyOtp { Message = "Code?", RemedyProperties = new RemedyProperties { ClaimSuffix = "otp" } }, ok => outcome = ok);
            _logic.Process(1.0);
            var prompt = Assert.Single(Pending<OtpAction>());

            // A wrong code is expected to leave the callback unrun and the same task pending, with
            // the handler's message attached.
            prompt.SubmitPin("000000");
            _logic.Process(2.0);
            Assert.Equal("wrong code", prompt.ErrorMessage?.Message);
            Assert.Null(outcome);
            Assert.Single(Pending<OtpAction>());

            // The accepted code reports true and is expected to clear the earlier error.
            prompt.SubmitPin("123456");
            _logic.Process(3.0);
            Assert.True(outcome);
            Assert.False(ErrorMessage.HasError(prompt.ErrorMessage));
        }

        [Fact]
        public void CancelledRemedyReportsFailure()
        {
            bool? outcome = null;
            _logic.ConsumeRemedy("site", "gw", new RemedyDisplayMessage { Message = "Note" }, ok => outcome = ok);
            _logic.Process(1.0);
            // Cancelling the prompt is expected to report false to the gateway and remove the
            // action after the next Process call.
            Pending<DisplayMessageAction>().Single().Cancel();
            _logic.Process(2.0);
            Assert.False(outcome);
            Assert.Empty(Pending<DisplayMessageAction>());
        }
    }
}
