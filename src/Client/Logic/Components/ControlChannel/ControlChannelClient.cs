/*
 * Runs JSON-RPC 2.0 over a text message channel in both directions. The constructor starts a
 * reader thread that parses every incoming line. Lines with a method go to the handler as gateway
 * requests and are answered; the others are answers, matched by integer id against _pending. Begin
 * registers each login or update-tokens request under a fresh id before sending it, and returns a
 * handler that completes when its answer arrives or the channel ends. When the reader stops, the
 * connection is marked disconnected and every pending request fails with an IOException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// JSON-RPC 2.0 with one gateway over a line channel, both ways: the client's login and
    /// update-tokens requests, and the gateway's requests, which are handed to the handler and
    /// answered {"result":true}. Answers with unknown ids are ignored (the tunnel replays a login
    /// of its own after reconnecting).
    /// </summary>
    public class ControlChannelClient : IControlChannelClient
    {
        private static readonly JsonSerializerSettings AsciiJson = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        private readonly ITextMessageCommunication _channel;
        private readonly IControlChannelHandler _handler;
        private readonly int _apiVersion;
        private readonly int _connectionTimeout;
        /// <summary>
        /// Requests awaiting an answer, keyed by id. The reader thread, Begin and Dispose all touch
        /// this concurrently.
        /// </summary>
        private readonly ConcurrentDictionary<long, ControlChannelRequestHandler<bool>> _pending = new ConcurrentDictionary<long, ControlChannelRequestHandler<bool>>();
        /// <summary>
        /// Interlocked.Increment gives ids starting at 1, each distinct within the instance.
        /// </summary>
        private long _lastId;
        /// <summary>
        /// Only ever set to Disconnected, never back to Connected, so a closed client must be
        /// replaced.
        /// </summary>
        private volatile Connection _connection = Connection.Connected;

        public Connection Connection => _connection;

        public ControlChannelClient(ITextMessageCommunication channel, IControlChannelHandler handler, int apiVersion, int connectionTimeout)
        {
            _channel = channel;
            _handler = handler;
            _apiVersion = apiVersion;
            _connectionTimeout = connectionTimeout;
            // Reading starts here, so gateway requests are handled even before the first login is
            // sent.
            LongThread.Run(Read, "ControlChannelReader");
        }

        public IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            return Begin("login", claimsToken?.Token, untrustedClaimsToken?.Token, entitlementToken?.Token);
        }

        public IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            return Begin("update-tokens", claimsToken?.Token, untrustedClaimsToken?.Token, entitlementToken?.Token);
        }

        private IControlChannelRequestHandler<bool> Begin(string method, string claimsToken, string untrustedClaimsToken, string entitlementToken)
        {
            var parameters = new JObject();
            AddToken(parameters, "claimsToken", claimsToken);
            AddToken(parameters, "entitlementToken", entitlementToken);
            AddToken(parameters, "untrustedClaimsToken", untrustedClaimsToken);
            parameters["version"] = _apiVersion;

            // The request is stored before sending, so an answer arriving at once on the reader
            // thread finds it.
            var id = Interlocked.Increment(ref _lastId);
            var request = new ControlChannelRequestHandler<bool>(_connectionTimeout);
            _pending[id] = request;
            Send(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters, ["id"] = id });
            // If the reader has already ended, its FailPending ran before this request was added,
            // so the request is failed here instead of staying pending.
            if (_connection == Connection.Disconnected)
            {
                FailPending();
            }
            return request;
        }

        private static void AddToken(JObject parameters, string name, string token)
        {
            if (token != null)
            {
                parameters[name] = token;
            }
        }

        private void Send(JObject message)
        {
            try
            {
                // Send errors never reach the caller. The channel is disposed, and the request
                // stays in _pending until FailPending runs from the reader's exit or from Dispose.
                _channel.SendMessage(JsonConvert.SerializeObject(message, Formatting.None, AsciiJson));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Log.Warn($"Control channel send failed: {e.Message}");
                _channel.Dispose();
            }
        }

        private void Read()
        {
            try
            {
                // Loops until ReadMessage throws; every exit, including a closed channel, lands in
                // the finally block.
                while (true)
                {
                    Handle(_channel.ReadMessage());
                }
            }
            catch (Exception e)
            {
                Log.Debug($"Control channel ended: {e.Message}");
            }
            finally
            {
                // Set before failing requests, so a Begin that races with this sees Disconnected
                // after adding its entry and fails that entry itself.
                _connection = Connection.Disconnected;
                FailPending();
            }
        }

        private void FailPending()
        {
            foreach (var id in _pending.Keys)
            {
                // TryRemove lets only one caller complete each request, even when Read, Begin and
                // Dispose run FailPending at the same time.
                if (_pending.TryRemove(id, out var request))
                {
                    request.Complete(false, new IOException("The control channel closed."));
                }
            }
        }

        private void Handle(string line)
        {
            JObject message;
            try
            {
                message = JObject.Parse(line);
            }
            catch (JsonException e)
            {
                // A line that is not a JSON object is logged and skipped; the reader keeps going.
                Log.Warn($"Unreadable control channel message: {e.Message}");
                return;
            }

            // Any message carrying a method counts as a gateway request. Missing or non-object
            // params become an empty object.
            if (message["method"] != null)
            {
                HandleRequest((string)message["method"], message["params"] as JObject ?? new JObject(), message["id"]);
                return;
            }

            // The id must be a JSON integer: a string id such as "7" is ignored, just like an
            // unknown one.
            if (message["id"]?.Type != JTokenType.Integer || !_pending.TryRemove((long)message["id"], out var request))
            {
                Log.Debug($"Ignored control channel answer {message["id"]}.");
                return;
            }

            var error = message["error"];
            // An error object takes precedence over any result. A missing code maps to 0 and so to
            // a generic OperationFailedException.
            if (error is JObject)
            {
                request.Complete(false, ErrorFor((int?)error["code"] ?? 0, (string)error["message"]));
                return;
            }

            var result = message["result"];
            // Two result shapes are accepted: a bare boolean, or an object with a status string.
            // For example, {"status":"TunnelUp"} succeeds, and {"status":"NoSession"} fails with
            // SessionNotFoundException.
            var status = result?.Type == JTokenType.Object ? (string)result["status"] : null;
            if (status == null)
            {
                // Anything other than a JSON boolean, such as null or a number, completes as false
                // with no exception.
                request.Complete(result?.Type == JTokenType.Boolean && (bool)result);
            }
            else
            {
                // Only TunnelUp counts as success. NoVpndSubsciption completes false with no
                // exception, because StatusError returns null for it.
                request.Complete(status == nameof(GatewayStatus.TunnelUp), StatusError(status));
            }
        }

        /// <summary>
        /// The gateway's JSON-RPC error codes −32001…−32006.
        /// </summary>
        private static Exception ErrorFor(int code, string message)
        {
            // Unlisted codes, including standard JSON-RPC ones such as -32601, become
            // OperationFailedException carrying the code and message.
            switch (code)
            {
                case -32001: return new ClaimsTokenNeedsRefreshException(message);
                case -32002: return new NewClaimsTokenRequiredException(message);
                case -32003: return new NewEntitlementTokenRequiredException(message);
                case -32004: return new SessionNotFoundException(message);
                case -32005: return new UntrustedClaimsTokenInvalidException(message);
                case -32006: return new ApiVersionIncompatibleException(message, null);
                default: return new OperationFailedException($"Gateway error {code}: {message}");
            }
        }

        private static Exception StatusError(string status)
        {
            // Matched against enum member names, so renaming a GatewayStatus member changes the
            // status string expected on the wire.
            switch (status)
            {
                case nameof(GatewayStatus.TunnelUp):
                case nameof(GatewayStatus.NoVpndSubsciption):
                    return null;
                case nameof(GatewayStatus.NoEntitlementToken): return new NewEntitlementTokenRequiredException(status);
                case nameof(GatewayStatus.TokenInvalid): return new NewClaimsTokenRequiredException(status);
                case nameof(GatewayStatus.NoSession): return new SessionNotFoundException(status);
                default: return new OperationFailedException($"Gateway status {status}");
            }
        }

        private void HandleRequest(string method, JObject parameters, JToken id)
        {
            try
            {
                // A ToObject binding failure or a handler exception is answered as an internal
                // error carrying the exception's message.
                switch (method)
                {
                    case "display-message": _handler.DisplayMessage(parameters.ToObject<RemedyDisplayMessage>()); break;
                    case "otp": _handler.OtpAuthentication(parameters.ToObject<RemedyOtp>()); break;
                    case "renew-password": _handler.RenewPassword(parameters.ToObject<RemedyEnterPassword>()); break;
                    case "reason": _handler.Reason(parameters.ToObject<RemedyReason>()); break;
                    case "token-renewal": _handler.TokenRenewal(parameters.ToObject<TokenRenewal>()); break;
                    case "token-revocation": _handler.TokenRevocation(parameters.ToObject<TokenRevocation>()); break;
                    case "session-removed": _handler.SessionRemoved(parameters.ToObject<SessionRemoved>()); break;
                    default:
                        Log.Warn($"Unknown gateway request '{method}'.");
                        Answer(id, JsonRpcDispatcher.Error(id, JsonRpcDispatcher.MethodNotFound, $"Method not found: '{method}'"));
                        return;
                }
                // The answer is sent only after the handler returns. Handlers run on the reader
                // thread, so a slow one delays every later line.
                Answer(id, new JObject { ["jsonrpc"] = "2.0", ["result"] = true, ["id"] = id });
            }
            catch (Exception e)
            {
                Log.Error($"Gateway request '{method}' failed: {e}");
                Answer(id, JsonRpcDispatcher.Error(id, JsonRpcDispatcher.InternalError, e.Message));
            }
        }

        private void Answer(JToken id, JObject answer)
        {
            // A request with no id member gets no answer.
            if (id != null)
            {
                Send(answer);
            }
        }

        public void Dispose()
        {
            // Marks the connection and fails pending requests here as well, without waiting for
            // the reader thread to notice the closed channel.
            _channel.Dispose();
            _connection = Connection.Disconnected;
            FailPending();
        }
    }
}
