/*
 * Gathers device facts into a JSON claims object and encodes it as an unsigned, JWT-shaped token.
 * RunDeviceClaimsUpdate, AddReasonClaim and the delayed timer each store their input under _lock
 * and then call Evaluate. Evaluate rebuilds the whole claims object, compares it with the last
 * one, and only on a difference swaps the token and raises OnUntrustedClaimsTokenUpdated.
 * Collecting and encoding run under the lock; the event fires outside it. CleanUp drops all stored
 * input and the last claims, so the next evaluation produces and announces a token.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Builds the untrusted claims token from system information, the on-demand claims and device
    /// scripts the controller asked for, and the reason claims the user gave ("reason.&lt;suffix&gt;").
    /// The token is rebuilt on every evaluation, but replaced and announced only when the claims
    /// changed.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler
    {
        /// <summary>
        /// This is the delay before a scheduled re-evaluation; the timer gets no period, so it
        /// fires once.
        /// </summary>
        private const int ScheduleDelayMilliseconds = 5000;
        private const int ScriptTimeoutSeconds = 30;

        private readonly ISystemInformationProvider _systemInformation;
        private readonly IOnDemandClaimProvider _onDemand;
        private readonly IDeviceScriptHandler _scripts;
        /// <summary>
        /// Maps controller command names to provider calls, and lookup ignores case, so "FILESIZE"
        /// finds fileSize. Each entry receives the claim's first argument, and the two list
        /// commands ignore it.
        /// </summary>
        private readonly Dictionary<string, Func<string, object>> _commands;
        /// <summary>
        /// Maps reason suffix to value; a repeated suffix overwrites the earlier value, and entries
        /// stay until CleanUp.
        /// </summary>
        private readonly Dictionary<string, string> _reasons = new Dictionary<string, string>();
        /// <summary>
        /// Guards every mutable field. Evaluate holds it while running device scripts and waiting
        /// for downloads, so other callers block for that whole time.
        /// </summary>
        private readonly object _lock = new object();

        private List<OnDemandClaimContract> _onDemandClaims = new List<OnDemandClaimContract>();
        private List<DeviceScriptChecksumContract> _scriptChecksums = new List<DeviceScriptChecksumContract>();
        private Func<IEnumerable<string>, List<DeviceScriptFileContract>> _download;
        /// <summary>
        /// Holds the last announced claims. It is null before the first evaluation and after
        /// CleanUp, which makes the next DeepEquals comparison unequal.
        /// </summary>
        private JObject _claims;
        private Timer _schedule;

        public UntrustedClaimsToken UntrustedClaimsToken { get; private set; }
        public event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;

        public UntrustedClaimsHandler(ISystemInformationProvider systemInformation, IOnDemandClaimProvider onDemand, IDeviceScriptHandler scripts)
        {
            _systemInformation = systemInformation;
            _onDemand = onDemand;
            _scripts = scripts;
            _commands = new Dictionary<string, Func<string, object>>(StringComparer.OrdinalIgnoreCase)
            {
                ["fileSize"] = a => _onDemand.FileSize(a),
                ["fileExists"] = a => _onDemand.FileExists(a),
                ["fileCreated"] = a => _onDemand.FileCreated(a),
                ["fileUpdated"] = a => _onDemand.FileUpdated(a),
                ["fileVersion"] = a => _onDemand.FileVersion(a),
                ["fileSHA512"] = a => _onDemand.FileSHA512(a),
                ["processRunning"] = a => _onDemand.ProcessRunning(a),
                ["processList"] = a => _onDemand.ProcessList(),
                ["serviceRunning"] = a => _onDemand.ServiceRunning(a),
                ["serviceList"] = a => _onDemand.ServiceList(),
                ["regExists"] = a => _onDemand.RegExists(a),
                ["regQuery"] = a => _onDemand.RegQuery(a),
            };
        }

        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            lock (_lock)
            {
                // Null lists become empty so CollectClaims can enumerate them without checks.
                _onDemandClaims = onDemandClaims ?? new List<OnDemandClaimContract>();
                _scriptChecksums = deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>();
                _download = downloadFunction;
            }
            // Called after the lock is released; Evaluate takes the lock again itself. The calling
            // thread waits for the full evaluation, including scripts.
            Evaluate();
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            lock (_lock)
            {
                _reasons[claimSuffix] = value;
            }
            Evaluate();
        }

        /// <summary>
        /// Evaluates the last asked claims again a few seconds from now (e.g. after the device's
        /// addresses changed); a further call before then restarts the wait.
        /// </summary>
        public void StartScheduledDeviceClaimUpdate()
        {
            lock (_lock)
            {
                // Disposing the earlier timer cancels its pending run, so only the latest call's
                // five-second wait counts.
                _schedule?.Dispose();
                // The callback runs on a thread-pool thread. The fired timer is kept until the
                // next call or CleanUp disposes it.
                _schedule = new Timer(_ => Evaluate(), null, ScheduleDelayMilliseconds, Timeout.Infinite);
            }
        }

        public void CleanUp()
        {
            lock (_lock)
            {
                _schedule?.Dispose();
                _schedule = null;
                _reasons.Clear();
                _onDemandClaims = new List<OnDemandClaimContract>();
                _scriptChecksums = new List<DeviceScriptChecksumContract>();
                _download = null;
                // Without this reset, a rebuilt token whose claims equal the old ones would never
                // be announced after cleanup.
                _claims = null;
                UntrustedClaimsToken = null;
            }
        }

        private void Evaluate()
        {
            UntrustedClaimsToken token;
            lock (_lock)
            {
                var claims = CollectClaims();
                // DeepEquals compares structure and values. A rebuild that yields identical claims
                // keeps the current token and raises no event.
                if (JToken.DeepEquals(claims, _claims))
                {
                    return;
                }

                _claims = claims;
                token = new UntrustedClaimsToken { Token = Encode(claims) };
                UntrustedClaimsToken = token;
            }

            Log.Info("Device claims changed; new untrusted claims token.");
            // Raised outside the lock so handlers can call back into this object. The local token
            // is passed because the property may already hold a newer one.
            OnUntrustedClaimsTokenUpdated?.Invoke(token);
        }

        private JObject CollectClaims()
        {
            var info = _systemInformation;
            var claims = new JObject
            {
                ["deviceId"] = info.DeviceInfo?.DeviceId,
                ["os"] = info.OsInformation == null ? null : JToken.FromObject(info.OsInformation),
                ["macAddresses"] = JToken.FromObject(info.MacAddresses ?? new Base.Types.ComparableList()),
                ["isAdmin"] = info.IsAdmin(),
                ["clientVersion"] = info.GetClientVersion(),
                ["locale"] = info.GetLocale(),
                ["firewallEnabled"] = info.IsFirewallEnabled(),
                ["custom"] = JToken.FromObject((object) info.GetCustomSystemInformation() ?? new JObject()),
            };

            var onDemand = new JObject();
            // Claims without a name are skipped, and of two claims with the same name only the
            // later value remains.
            foreach (var claim in _onDemandClaims.Where(c => c?.Name != null))
            {
                onDemand[claim.Name] = RunCommand(claim);
            }
            claims["onDemand"] = onDemand;
            claims["scripts"] = RunScripts();

            // Reason claims sit flat at the top level, for example suffix "vpn" becomes key
            // "reason.vpn". The prefix keeps them apart from the base keys.
            foreach (var reason in _reasons)
            {
                claims["reason." + reason.Key] = reason.Value;
            }
            return claims;
        }

        private JToken RunCommand(OnDemandClaimContract claim)
        {
            // An unknown or missing command still yields the key, with a null value, so every
            // asked name appears in the token.
            if (claim.Command == null || !_commands.TryGetValue(claim.Command, out var command))
            {
                Log.Warn($"Unknown on-demand claim command [{claim}]");
                return JValue.CreateNull();
            }

            try
            {
                // With no arguments the provider gets null. Any exception that causes, or any
                // other provider exception, is caught below and becomes a null claim.
                var value = command(claim.Args?.FirstOrDefault());
                // Sentinel results such as -1 or DateTime.MinValue are serialized as they are;
                // only a null return becomes JSON null.
                return value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            catch (Exception e)
            {
                Log.Warn($"On-demand claim [{claim}] failed: {e.Message}");
                return JValue.CreateNull();
            }
        }

        /// <summary>
        /// Scripts the handler does not have yet are downloaded and saved first; each script's
        /// output becomes a claim under its name.
        /// </summary>
        private JObject RunScripts()
        {
            var results = new JObject();
            try
            {
                // The returned dictionary's keys are the names passed to the download function.
                // Entries from both dictionaries are run below.
                var missing = _scripts.CheckScripts(_scriptChecksums, out var existing);
                if (missing.Count > 0 && _download != null)
                {
                    var download = _download;
                    // Wait blocks this evaluation until the scripts are saved. A failed download
                    // surfaces as an AggregateException and is caught below.
                    _scripts.SaveScripts(Task.Run(() => download(missing.Keys.ToList()))).Wait();
                }

                // A name present in both dictionaries is written twice; the missing entry's
                // result, coming last, wins.
                foreach (var script in existing.Concat(missing))
                {
                    // Result blocks for each script in turn. If one fails, the loop stops and the
                    // claim keeps only the results gathered before it.
                    results[script.Key] = _scripts.RunDeviceScript(Task.FromResult(script.Value), null, ScriptTimeoutSeconds).Result;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Device scripts failed: {e.Message}");
            }
            return results;
        }

        private static string Encode(JObject claims)
        {
            // Base64Url encodes without padding. The empty part after the final dot stands where a
            // signature would be, matching the "none" algorithm in the header.
            string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
            // Formatting.None and JObject's insertion order make equal claims encode to the
            // identical string.
            return Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Part(claims.ToString(Formatting.None)) + ".";
        }
    }
}
