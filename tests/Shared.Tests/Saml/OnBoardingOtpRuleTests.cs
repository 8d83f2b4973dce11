/*
 * Drives OnBoardingOtpLoginHandler through Start and Process with a real ActionCenter and a
 * scripted controller API. The handler posts an OnBoardingOtpAction; the test fills in Otp,
 * submits it, and checks each step's LoginState and the order of API calls the script recorded.
 * One test covers an expired RADIUS challenge being replaced, the other a FIDO2 registration seed
 * that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.FIDO2;
using Xunit;

namespace Shared.Tests.Saml
{
    /// <summary>
    /// Branches of the on-boarding step, against a controller API that answers from a script.
    /// </summary>
    public sealed class OnBoardingOtpRuleTests
    {
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly ScriptedLoginApi _api = new ScriptedLoginApi();

        private OnBoardingOtpLoginHandler Handler()
        {
            var handler = new OnBoardingOtpLoginHandler(_actionCenter, _api, new LoginData(new DeviceInfo()), new FIDO2NullCommunication());
            handler.CheckPrerequisites();
            return handler;
        }

        /// <summary>
        /// Single also asserts that exactly one OTP step is pending each time it is read.
        /// </summary>
        private OnBoardingOtpAction Shown => _actionCenter.GetPendingConsumerActions().OfType<OnBoardingOtpAction>().Single();

        [Fact]
        public async Task ExpiredRadiusChallengeIsReplacedAndTheNewOneSignsIn()
        {
            // With two seeds, the first answer finds a second seed queued and is rejected as
            // expired; the second answer finds the queue empty and passes.
            _api.Seeds.Enqueue(new RadiusChallenge { State = "s1", Message = "Code 1?" });
            _api.Seeds.Enqueue(new RadiusChallenge { State = "s2", Message = "Code 2?" });
            var handler = Handler();
            var step = handler.Start();
            Assert.Equal("Code 1?", Shown.Message);

            Shown.Otp = "111";
            Shown.SubmitWithLinks(false);
            // The submitted code completes Start with NeedsProcessing; the next Process validates
            // it, gets the expiry, fetches seed s2 and waits again, showing the new message and
            // the expiry text.
            Assert.Equal(LoginState.NeedsProcessing, (await step).LoginState);
            step = handler.Process();
            Assert.False(step.IsCompleted);
            Assert.Equal("Code 2?", Shown.Message);
            Assert.Equal("challenge expired", Shown.ExtraMessage);

            Shown.Otp = "222";
            Shown.SubmitWithLinks(false);
            Assert.Equal(LoginState.LoggedIn, (await handler.Process()).LoginState);
            // Calls shows each code checked against its own challenge state before entitlements
            // were fetched.
            Assert.Equal(new[] { "s1:111", "s2:222", "entitlements" }, _api.Calls);
        }

        [Fact]
        public async Task Fido2WithoutAuthenticatorFailsAndAsksAgain()
        {
            _api.Seeds.Enqueue(new FIDO2Otp { IsRegistration = true });
            var handler = Handler();
            // Start completes at once for this seed; Process then stays incomplete with the
            // failure shown, and Calls stays empty because no code reaches validation.
            Assert.Equal(LoginState.NeedsProcessing, (await handler.Start()).LoginState);
            Assert.False(handler.Process().IsCompleted);
            Assert.Equal(DisplayMessages.AdditionalAuthenticationFailed, Shown.ErrorMessage.Message);
            Assert.Empty(_api.Calls);
        }

        private sealed class ScriptedLoginApi : IControllerLoginApi
        {
            /// <summary>
            /// Dequeue throws when empty, so a test enqueues one seed for each
            /// InitializeOnBoardingOtpSeed call it expects.
            /// </summary>
            public readonly Queue<IOtpSeed> Seeds = new Queue<IOtpSeed>();
            public readonly List<string> Calls = new List<string>();

            public IOtpSeed InitializeOnBoardingOtpSeed() => Seeds.Dequeue();

            /// <summary>
            /// A challenge is answered once: the first answer finds it expired.
            /// </summary>
            public void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled)
            {
                var state = ((RadiusChallenge)seed).State;
                Calls.Add(state + ":" + otp);
                // The queue count decides the outcome: validating while another seed is still
                // queued throws RadiusReinitializeException, and with the queue empty the call
                // returns normally.
                if (Seeds.Count > 0)
                {
                    throw new RadiusReinitializeException(null, "challenge expired");
                }
            }

            public void RetrieveEntitlementToken(LoginData loginData) => Calls.Add("entitlements");
            /// <summary>
            /// Members the on-boarding branches should not reach throw, so an unexpected call fails
            /// the test.
            /// </summary>
            public void CleanUp() => throw new NotSupportedException();
            public void SetNewController(ControllerUrl controllerUrl, out string newCertificate) => throw new NotSupportedException();
            public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages) => throw new NotSupportedException();
            public List<IdentityProvider> GetProviders() => throw new NotSupportedException();
            public IdentityProvider FetchIdentityProviderById(Guid id) => throw new NotSupportedException();
            public IdentityProvider FetchIdentityProviderByName(string name) => throw new NotSupportedException();
            public void StoreClientCertificate() => throw new NotSupportedException();
            public void RemoveClientCertificate() => throw new NotSupportedException();
        }
    }
}
