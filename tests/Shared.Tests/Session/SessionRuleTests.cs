/*
 * Tests three session rules in isolation. ClientIdleLogic should fire its trigger once when the
 * system idle time reaches a limit given in minutes. UserApprovalLogic should ask again until an
 * approval is stored through FileSettingsManager. UntrustedClaimsHandler should raise its token
 * event only when the claim values change. The claims test decodes the token's middle segment to
 * read the payload.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Shared.Host;
using Xunit;

namespace Shared.Tests.Session
{
    public class SessionRuleTests
    {
        [Fact]
        public void IdleSignOutFiresOnceWhenTheLimitIsReached()
        {
            // The idle time starts very large, but the limit function returns 0 minutes, and the
            // test expects no trigger in that state.
            var system = new NullSystemInformationProvider(systemIdleTime: 100000);
            var minutes = 0;
            var idle = new ClientIdleLogic(system, () => minutes);
            var fired = 0;
            idle.OnTrigger += () => fired++;

            idle.Process(1.0);
            Assert.Equal(0, fired);

            // With a 2-minute limit, 119 does not fire and 120 does. The test therefore expects
            // idle seconds to be compared with minutes times 60, and the limit counts as reached
            // when the two are equal.
            minutes = 2;
            system.SystemIdleTime = 119;
            idle.Process(2.0);
            Assert.Equal(0, fired);

            system.SystemIdleTime = 120;
            idle.Process(3.0);
            // A second Process call in the same idle state must not fire again, so the count stays
            // at 1.
            idle.Process(4.0);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void UserApprovalIsAskedUntilApproved()
        {
            // A fresh temporary directory keeps the settings file apart from other runs; it is
            // deleted at the end.
            var dir = Directory.CreateTempSubdirectory().FullName;
            var actionCenter = new ActionCenter();
            var settings = new FileSettingsManager(dir);
            var approval = new UserApprovalLogic(actionCenter, settings);

            approval.ShowUserApprovalIfNeeded();
            var task = Assert.IsType<UserApprovalAction>(actionCenter.GetPendingConsumerActions().Single());
            // Submitting the response is expected to store the approval in the settings and close
            // the action.
            task.SubmitResponse(new LiveUserApprovalContract());

            Assert.True(settings.HasUserApproval);
            Assert.Empty(actionCenter.GetPendingConsumerActions());
            // With the approval stored, a second call adds no action.
            approval.ShowUserApprovalIfNeeded();
            Assert.Empty(actionCenter.GetPendingConsumerActions());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UntrustedClaimsTokenIsAnnouncedOnlyWhenClaimsChange()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var file = Path.Combine(dir, "marker");
            // The marker file exists, so the fileExists claim is expected to be true in the first
            // token.
            File.WriteAllText(file, "x");
            var handler = new UntrustedClaimsHandler(new NullSystemInformationProvider(dir), new DefaultOnDemandClaimProvider(), new NullDeviceScriptHandler());
            var tokens = new List<UntrustedClaimsToken>();
            handler.OnUntrustedClaimsTokenUpdated += tokens.Add;
            var asked = new List<OnDemandClaimContract> { new OnDemandClaimContract { Name = "marker", Command = "fileExists", Args = new List<string> { file } } };

            // Two runs with unchanged claim results are expected to announce only one token.
            handler.RunDeviceClaimsUpdate(asked, null, null);
            handler.RunDeviceClaimsUpdate(asked, null, null);
            Assert.Single(tokens);
            Assert.True((bool) Payload(tokens[0])["onDemand"]["marker"]);

            // Deleting the file flips the claim, which gives token two, and adding a reason claim
            // gives token three; the reason shows up under the key "reason.audit".
            File.Delete(file);
            handler.RunDeviceClaimsUpdate(asked, null, null);
            handler.AddReasonClaim("audit", "maintenance");
            Assert.Equal(3, tokens.Count);
            Assert.False((bool) Payload(tokens[2])["onDemand"]["marker"]);
            Assert.Equal("maintenance", (string) Payload(handler.UntrustedClaimsToken)["reason.audit"]);
            Directory.Delete(dir, true);
        }

        private static JObject Payload(UntrustedClaimsToken token)
        {
            // Treats the token as dot-separated segments, base64url-decodes the second segment,
            // and parses it as UTF-8 JSON. A token with fewer than two segments throws
            // IndexOutOfRangeException.
            return JObject.Parse(Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(token.Token.Split('.')[1])));
        }
    }
}
