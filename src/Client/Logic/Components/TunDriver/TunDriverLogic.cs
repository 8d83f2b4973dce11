/*
 * Runs the tunnel driver protocol across two threads that meet at a per-link MessageQueue. Connect
 * opens the channel, starts Read on its own thread with that link's channel and queue, and sends
 * hello. Read enqueues every line and then a null end marker. Process drains the queue through
 * Apply. Only after the driver's hello reply does Process send the pending config, disconnected
 * gateways and reinitialize requests. The config handoff is locked because HandleSiteConfigUpdated
 * runs from the provider's event, outside Process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;
using Shared.Utility.Thread;
using Timeout = Shared.Base.Types.Timeout;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Keeps the "tun" channel to the tunnel driver: one JSON object a line with a
    /// "type". A reader thread queues the driver's lines; Process (logic thread) connects with
    /// backoff, applies them and sends what is pending. Only hello mismatches
    /// (ApiVersionIncompatibleException) and fatal driver errors (TunDriverMalfunctionException)
    /// leave Process.
    /// </summary>
    public class TunDriverLogic
    {
        public const string Channel = "tun";
        /// <summary>
        /// Sent in hello; the driver's hello reply must carry exactly this number, or Apply throws.
        /// </summary>
        public const int ApiVersion = 1;

        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly int _connectionTimeout;
        /// <summary>
        /// Guards _config and _configSent, which HandleSiteConfigUpdated writes and Process reads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Replaced with a fresh instance after each accepted hello, so earlier failures stop
        /// shaping the next retry.
        /// </summary>
        private Timeout _reconnectTimeout = NewReconnectTimeout();
        /// <summary>
        /// _channel and _incoming are replaced together by Connect; each reader thread keeps its
        /// own pair, so an old link's end marker never lands in the new queue.
        /// </summary>
        private ITextMessageCommunication _channel;
        private MessageQueue<string> _incoming;
        /// <summary>
        /// Set only by the driver's hello reply and cleared by CloseChannel; until then Process
        /// sends nothing but the initial hello.
        /// </summary>
        private bool _handshakeDone;
        private SiteConfig _config;
        /// <summary>
        /// False means _config still has to reach the driver; each config update and each new link
        /// clear it, so the latest config is resent.
        /// </summary>
        private bool _configSent;
        /// <summary>
        /// Volatile because ReinitializeConnections writes it from a UI thread while Process reads
        /// it.
        /// </summary>
        private volatile bool _reinitialize;
        /// <summary>
        /// 0 or 1, switched by Interlocked.Exchange so Dispose cleans up once.
        /// </summary>
        private int _disposed;

        public LogicStatus Status { get; private set; } = LogicStatus.Working;
        public LiveTunServiceContract TunSettings { get; private set; } = new LiveTunServiceContract();
        public event System.Action<LiveTunServiceContract> OnTunDriverSettingsChanged;

        public TunDriverLogic(ISiteStatusProvider siteStatusProvider, ITextMessageCommunicationFactory communicationFactory, int connectionTimeout)
        {
            _siteStatusProvider = siteStatusProvider;
            _communicationFactory = communicationFactory;
            _connectionTimeout = connectionTimeout;
            // Dispose removes this handler again.
            _siteStatusProvider.OnSiteConfigUpdated += HandleSiteConfigUpdated;
        }

        /// <summary>
        /// Each call builds a new backoff timeout set Inactive; Connect checks HasTimedOut before
        /// every attempt.
        /// </summary>
        private static Timeout NewReconnectTimeout()
        {
            var timeout = TimeoutSettings.CreateBackoffTimeout();
            timeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            return timeout;
        }

        private void HandleSiteConfigUpdated(SiteConfig siteConfig)
        {
            lock (_lock)
            {
                _config = siteConfig;
                _configSent = false;
            }
        }

        public void Process(Time currentTime)
        {
            // Starts as Working, so every early return below (no link, lost link, no handshake
            // yet) leaves Working; only a full pass reaches Idle.
            Status = LogicStatus.Working;
            // After Dispose nothing runs; without a channel, Connect tries only once the backoff
            // allows it, and this pass ends if it fails.
            if (_disposed != 0 || (_channel == null && !Connect(currentTime)))
            {
                return;
            }

            // Handles all lines queued since the last pass, in arrival order, before anything is
            // sent.
            while (_incoming.Count > 0)
            {
                var line = _incoming.Dequeue();
                // The reader's end marker: nothing follows it in this queue, so the pass stops
                // after LinkLost.
                if (line == null)
                {
                    LinkLost(currentTime);
                    return;
                }
                Apply(line);
            }

            if (!_handshakeDone)
            {
                return;
            }

            SiteConfig config;
            lock (_lock)
            {
                // Read and mark as sent in one locked step: an update arriving after this sets
                // _configSent false again and goes out next pass. With no config yet, nothing is
                // sent.
                config = _configSent ? null : _config;
                _configSent = true;
            }
            // HasChangesToDeploy is cleared only when the write succeeded; after a failed write
            // the reconnect clears _configSent and the config goes out again.
            if (config != null && Send("config", new JObject { ["config"] = JObject.FromObject(config) }))
            {
                _siteStatusProvider.HasChangesToDeploy = false;
            }

            var disconnected = _siteStatusProvider.PopDisconnectedSites();
            if (disconnected.Count > 0)
            {
                Send("disconnect-gateways", new JObject { ["gateways"] = JArray.FromObject(disconnected) });
            }

            // Cleared before sending, so a failed send is not repeated.
            if (_reinitialize)
            {
                _reinitialize = false;
                Send("reinitialize");
            }

            Status = _channel != null ? LogicStatus.Idle : LogicStatus.Working;
        }

        private bool Connect(Time currentTime)
        {
            // Waits out the backoff; no attempt is made while it runs.
            if (!_reconnectTimeout.HasTimedOut(currentTime))
            {
                return false;
            }

            try
            {
                var channel = _communicationFactory.CreateTextMessageCommunication(Channel, null, null, null, _connectionTimeout, ApiVersion);
                var incoming = new MessageQueue<string>();
                // The new pair is stored before the reader starts, so Process reads only this
                // link's lines.
                _channel = channel;
                _incoming = incoming;
                _handshakeDone = false;
                LongThread.Run(() => Read(channel, incoming), "TunDriverReader");
                lock (_lock)
                {
                    // A new driver session has not seen the config, so it is queued again for
                    // after the handshake.
                    _configSent = false;
                }
                Log.Info("Connected to the tunnel driver.");
                // If this write fails, the reader's end marker leads Process to LinkLost.
                Send("hello", new JObject { ["apiVersion"] = ApiVersion });
                return true;
            }
            catch (IOException e)
            {
                Log.Warn($"Tunnel driver not reachable: {e.Message}");
                // Starts the backoff; the next attempt waits for it.
                _reconnectTimeout.ActivateTimeout(currentTime);
                return false;
            }
        }

        /// <summary>
        /// Static and working only on its arguments, so a reader of an old link cannot touch a
        /// newer link's queue; it loops until ReadMessage throws.
        /// </summary>
        private static void Read(ITextMessageCommunication channel, MessageQueue<string> incoming)
        {
            try
            {
                while (true)
                {
                    incoming.Enqueue(channel.ReadMessage());
                }
            }
            catch (Exception e)
            {
                Log.Debug($"Tunnel driver link ended: {e.Message}");
            }
            finally
            {
                // null marks the end of this link for Process.
                incoming.Enqueue(null);
            }
        }

        private void Apply(string line)
        {
            JObject message;
            try
            {
                // A line that is not valid JSON is logged and dropped; the link stays up.
                message = JObject.Parse(line);
            }
            catch (JsonException e)
            {
                Log.Warn($"Unreadable line from the tunnel driver: {e.Message}");
                return;
            }

            // A missing "type" casts to null and falls to default, which only logs.
            switch ((string)message["type"])
            {
                case "hello":
                    // A missing apiVersion gives null, which never equals ApiVersion; for example
                    // a reply without it throws.
                    var version = (int?)message["apiVersion"];
                    if (version != ApiVersion)
                    {
                        throw new ApiVersionIncompatibleException($"Tunnel driver API version {version}, client API version {ApiVersion}.", null);
                    }
                    _handshakeDone = true;
                    // A working handshake discards the backoff state from earlier failures.
                    _reconnectTimeout = NewReconnectTimeout();
                    break;
                case "status":
                    // Replaces the whole snapshot rather than merging; a missing "sites" gives an
                    // empty dictionary.
                    var statuses = message["sites"]?.ToObject<Dictionary<string, SiteStatus>>();
                    _siteStatusProvider.Sites = new Sites.Types.Sites { Statuses = statuses ?? new Dictionary<string, SiteStatus>() };
                    break;
                case "settings":
                    // Missing settings fall back to a default contract.
                    SetSettings(message["settings"]?.ToObject<LiveTunServiceContract>() ?? new LiveTunServiceContract());
                    break;
                case "error":
                    var text = (string)message["message"];
                    // Only a JSON true marks an error fatal; false or a missing flag just logs.
                    if ((bool?)message["fatal"] == true)
                    {
                        throw new TunDriverMalfunctionException(text);
                    }
                    Log.Warn($"Tunnel driver error: {text}");
                    break;
                default:
                    Log.Debug($"Ignored tunnel driver message '{message["type"]}'.");
                    break;
            }
        }

        private void SetSettings(LiveTunServiceContract settings)
        {
            // Stored before the event fires, so handlers reading TunSettings see the new value.
            TunSettings = settings;
            OnTunDriverSettingsChanged?.Invoke(settings);
        }

        /// <summary>
        /// Without the driver no tunnel stands: every site goes Disconnected until the driver
        /// reports again after the reconnect.
        /// </summary>
        private void LinkLost(Time currentTime)
        {
            Log.Warn("Tunnel driver link lost. Will reconnect.");
            CloseChannel();
            _reconnectTimeout.ActivateTimeout(currentTime);
            // Keeps the known site names; each new status has Disconnected and default values for
            // all other fields.
            var statuses = _siteStatusProvider.Sites.Statuses.Keys.ToDictionary(site => site, _ => new SiteStatus { SiteState = SiteState.Disconnected });
            _siteStatusProvider.Sites = new Sites.Types.Sites { Statuses = statuses };
            // Resets settings only when they still report Connected, so listeners hear of the loss
            // once.
            if (TunSettings.Connected)
            {
                SetSettings(new LiveTunServiceContract());
            }
        }

        private bool Send(string type, JObject message = null)
        {
            var channel = _channel;
            // The caller's object gets "type" as its first property, e.g.
            // {"type":"hello","apiVersion":1}.
            message ??= new JObject();
            message.AddFirst(new JProperty("type", type));
            try
            {
                channel?.SendMessage(message.ToString(Formatting.None));
                // True only when a channel existed and the write did not throw; with no channel
                // nothing is sent and false returns.
                return channel != null;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The reader sees the same loss and queues the end marker.
                Log.Warn($"Sending '{type}' to the tunnel driver failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Called on a UI thread: only marks the request for the next Process.
        /// </summary>
        public void ReinitializeConnections()
        {
            // A single flag write; Process sends the request and clears it.
            _reinitialize = true;
        }

        private void CloseChannel()
        {
            _channel?.Dispose();
            _channel = null;
            // A later link must redo the hello handshake before Process sends anything else.
            _handshakeDone = false;
        }

        public void Dispose()
        {
            // Later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _siteStatusProvider.OnSiteConfigUpdated -= HandleSiteConfigUpdated;
            // Logout goes only to a driver that completed hello.
            if (_handshakeDone)
            {
                Send("logout");
            }
            CloseChannel();
        }
    }
}
