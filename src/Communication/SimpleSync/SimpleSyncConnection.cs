/*
 * Couples a text message channel with a JSON-RPC service in both directions. Start's reading loop
 * sorts each message: an answer completes the pending Call with the same id, and anything else is
 * queued for the Work thread, which raises OnSave for "save" and hands the rest to
 * JsonRpcDispatcher. Answers are settled on the reading thread and never queued, so a handler
 * running on Work can itself call Request and wait. Dispose runs once and ends every path: it
 * wakes Work, fails pending calls with a null answer and closes the channel.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Communication.SimpleSync
{
    /// <summary>
    /// One JSON-RPC 2.0 peer over a text message channel, in both directions: incoming requests
    /// run in order on one worker thread (so a handler may itself send a request), "save"
    /// notifications raise SimpleSyncRpc.OnSave, and answers complete this side's requests.
    /// </summary>
    public class SimpleSyncConnection : IRpcCommunication, IDisposable
    {
        /// <summary>
        /// Each call waits up to 30 seconds for its answer before throwing TimeoutException.
        /// </summary>
        private const int RequestTimeoutMs = 30000;

        private readonly IJsonRpcService _rpc;
        private readonly ITextMessageCommunication _communication;
        private readonly bool _isMainConnection;
        private readonly MessageQueue<JToken> _incoming = new MessageQueue<JToken>();
        /// <summary>
        /// Calls awaiting an answer, keyed by request id; Receive completes and removes an entry,
        /// and Dispose completes every entry with null.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> _pending =
            new ConcurrentDictionary<long, TaskCompletionSource<JObject>>();
        /// <summary>
        /// Incremented atomically, so ids start at 1 and are unique within one connection.
        /// </summary>
        private long _lastId;
        /// <summary>
        /// 0 while open and 1 once disposed; it is an int so that Interlocked.Exchange can let
        /// Dispose run only once.
        /// </summary>
        private int _disposed;

        public SimpleSyncConnection(IJsonRpcService rpc, ITextMessageCommunication communication, bool isMainConnection)
        {
            _rpc = rpc;
            _communication = communication;
            _isMainConnection = isMainConnection;
        }

        /// <summary>
        /// Reads until the peer goes away, then disposes the connection. Never throws.
        /// </summary>
        public void Start()
        {
            // The worker must run before reading starts, because Receive only queues requests and
            // Work is what executes them.
            LongThread.Run(Work, "JSON-RPC worker");
            try
            {
                string text;
                while ((text = _communication.ReadMessage()) != null)
                {
                    Receive(text);
                }
            }
            catch (Exception e)
            {
                Log.Debug($"JSON-RPC connection ended: {e.Message}");
            }
            Dispose();
        }

        private void Receive(string text)
        {
            JToken message;
            try
            {
                message = JToken.Parse(text);
            }
            catch (JsonException e)
            {
                // Text that does not parse is answered with a null id, since no id can be read
                // from it.
                Send(JsonRpcDispatcher.Error(null, JsonRpcDispatcher.ParseError, $"Parse error: {e.Message}"));
                return;
            }
            // A message with result or error but no method is an answer: it is never queued, and
            // one whose id matches no pending call (for example, after a timeout) is dropped.
            if (message is JObject answer && answer["method"] == null && (answer["result"] != null || answer["error"] != null))
            {
                // Only integer ids are matched, since Call sends numbers; an answer with id "3" as
                // a string completes nothing.
                if (answer["id"]?.Type == JTokenType.Integer && _pending.TryRemove((long)answer["id"], out var waiting))
                {
                    waiting.TrySetResult(answer);
                }
                return;
            }
            _incoming.Enqueue(message);
        }

        /// <summary>
        /// Requests still queued when the peer leaves are run too (their answers are lost).
        /// </summary>
        private void Work()
        {
            while (true)
            {
                var message = _incoming.Dequeue();
                // A null from Dequeue is treated as a wake-up, not a message; the loop exits only
                // once the connection is disposed and the queue is empty.
                if (message == null)
                {
                    if (Volatile.Read(ref _disposed) == 1 && _incoming.Count == 0)
                    {
                        return;
                    }
                    continue;
                }
                // Only a JObject with the string method "save" on a SimpleSyncRpc service counts;
                // it is treated as a notification and gets no answer even if it has an id, while
                // "save" on any other service goes to the dispatcher.
                if (message is JObject save && save["method"]?.Type == JTokenType.String && (string)save["method"] == "save" && _rpc is SimpleSyncRpc rpc)
                {
                    try
                    {
                        rpc.RaiseSave(save["params"] as JContainer);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Handling 'save' failed: {e}");
                    }
                    continue;
                }
                var response = JsonRpcDispatcher.Handle(_rpc, message, _isMainConnection);
                if (response != null)
                {
                    Send(response);
                }
            }
        }

        private bool Send(JObject message)
        {
            try
            {
                _communication.SendMessage(message.ToString(Formatting.None));
                return true;
            }
            catch (Exception e)
            {
                // Failure is reported through the return value: Save then disposes, Call throws
                // IOException, and Work and Receive just go on.
                Log.Debug($"JSON-RPC send failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Pushes data as the notification "save". Never throws: a failed send closes the
        /// connection.
        /// </summary>
        public void Save(object data)
        {
            if (Volatile.Read(ref _disposed) == 1)
            {
                return;
            }
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = "save", ["params"] = data == null ? JValue.CreateNull() : JToken.FromObject(data) };
            if (!Send(message))
            {
                Dispose();
            }
        }

        public T Request<T>(string method)
        {
            return Call<T>(method, null);
        }

        public T RequestWithObject<T>(string method, object parameter)
        {
            // A null parameter leaves params out entirely, whereas Save sends an explicit JSON
            // null.
            return Call<T>(method, parameter == null ? null : JToken.FromObject(parameter));
        }

        private T Call<T>(string method, JToken parameters)
        {
            var id = Interlocked.Increment(ref _lastId);
            var waiting = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so an answer that arrives right after
            // SendMessage still finds it.
            _pending[id] = waiting;
            JObject answer;
            try
            {
                var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
                if (parameters != null)
                {
                    request["params"] = parameters;
                }
                // If Dispose runs after this check, its TrySetResult(null) still ends the wait,
                // because the entry is already in _pending.
                if (Volatile.Read(ref _disposed) == 1 || !Send(request))
                {
                    throw new IOException($"Connection closed, '{method}' not sent");
                }
                if (!waiting.Task.Wait(RequestTimeoutMs))
                {
                    throw new TimeoutException($"No answer to '{method}'");
                }
                // A null answer is how Dispose signals that the connection closed.
                answer = waiting.Task.Result ?? throw new IOException($"Connection closed before the answer to '{method}'");
            }
            finally
            {
                // Removed in every case, including timeout, so a late answer finds nothing and
                // Receive drops it.
                _pending.TryRemove(id, out _);
            }
            if (answer["error"] is JObject error)
            {
                // An error without a code becomes InternalError (-32603).
                throw new RpcException((int?)error["code"] ?? JsonRpcDispatcher.InternalError, (string)error["message"]);
            }
            var result = answer["result"];
            // A null or absent result gives default(T), such as 0 for int, without calling
            // ToObject.
            return result == null || result.Type == JTokenType.Null ? default : result.ToObject<T>();
        }

        /// <summary>
        /// Closes the channel and fails waiting requests; does not wait for the reading thread.
        /// </summary>
        public void Dispose()
        {
            // Only the first caller does the work; later calls from Start, Save or user code
            // return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }
            // Wakes Work so it can see _disposed and exit once the queue is empty.
            _incoming.Release();
            foreach (var waiting in _pending.Values)
            {
                waiting.TrySetResult(null);
            }
            try
            {
                _communication.Dispose();
            }
            catch (Exception e)
            {
                Log.Debug($"JSON-RPC close failed: {e.Message}");
            }
        }
    }
}
