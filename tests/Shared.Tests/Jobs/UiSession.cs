/*
 * A test UI client for the UI link. A background thread reads every message: "save" pushes are
 * queued as models, and other messages are stored by their id as answers. Call sends a JSON-RPC
 * request and polls the answer store for its id. WaitFor takes queued models, remembering the last
 * one taken in Model, until one meets a condition. WaitForTask and Answer build on these to find a
 * task in a model's "tasks" list and reply to it with setTaskResult.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Tests.UiLink;

namespace Shared.Tests.Jobs
{
    /// <summary>
    /// A UI on the UI link: keeps the last root model pushed with "save" and matches answers to
    /// calls by id.
    /// </summary>
    public sealed class UiSession : IDisposable
    {
        private readonly UiLinkClient _client;
        /// <summary>
        /// Call removes only the answer for its own id, so answers with ids nobody waits for stay
        /// here.
        /// </summary>
        private readonly ConcurrentDictionary<int, JObject> _answers = new ConcurrentDictionary<int, JObject>();
        /// <summary>
        /// Models are kept in push order, and WaitFor consumes them, so only one wait ever sees a
        /// given model.
        /// </summary>
        private readonly BlockingCollection<JObject> _models = new BlockingCollection<JObject>();
        private int _id;

        public UiSession(int port)
        {
            _client = new UiLinkClient(port) { ReadSeconds = 600 };
            new Thread(Read) { IsBackground = true }.Start();
        }

        public JObject Model { get; private set; }

        private void Read()
        {
            try
            {
                while (true)
                {
                    // Strings stay as sent: no date parsing.
                    var message = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(_client.ReadMessage(), new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
                    if ((string)message["method"] == "save")
                    {
                        _models.Add((JObject)message["params"]);
                    }
                    else
                    {
                        // Any message other than a "save" push is stored as an answer under its
                        // id; a later message with the same id replaces the earlier one.
                        _answers[(int)message["id"]] = message;
                    }
                }
            }
            catch (Exception)
            {
                // Once reading fails, the closed queue makes TryTake return false as soon as the
                // remaining models are taken, so WaitFor throws instead of waiting out its time.
                _models.CompleteAdding();
            }
        }

        /// <summary>
        /// The whole answer of a call: "result" or "error".
        /// </summary>
        public JObject Call(string method, object parameters = null)
        {
            // The id is unique across threads and starts at 1, so it never equals the 0 that Send
            // uses.
            var id = Interlocked.Increment(ref _id);
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
            if (parameters != null)
            {
                request["params"] = JToken.FromObject(parameters);
            }
            _client.SendMessage(request.ToString());
            // Polls every 20 ms for up to 20 seconds.
            var end = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < end)
            {
                if (_answers.TryRemove(id, out var answer))
                {
                    return answer;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException($"No answer to {method}");
        }

        /// <summary>
        /// A call whose answer is not awaited.
        /// </summary>
        public void Send(string method)
        {
            _client.SendMessage(new JObject { ["jsonrpc"] = "2.0", ["id"] = 0, ["method"] = method }.ToString());
        }

        /// <summary>
        /// Waits for a pushed model that satisfies the condition.
        /// </summary>
        public JObject WaitFor(Func<JObject, bool> condition, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The last model is checked first because a model taken by an earlier wait is no
            // longer in the queue.
            if (Model != null && condition(Model))
            {
                return Model;
            }
            // The wait shrinks on each pass: if 45 of 60 seconds are spent, TryTake waits 15000
            // ms; Math.Max keeps the wait from going negative.
            while (_models.TryTake(out var model, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                Model = model;
                if (condition(model))
                {
                    return model;
                }
            }
            throw new TimeoutException("No such model. Last: " + Model);
        }

        /// <summary>
        /// Waits for a task of this type and returns it.
        /// </summary>
        public JObject WaitForTask(string type, Func<JObject, bool> condition = null, int seconds = 60)
        {
            // Find runs twice, once as the wait condition and once on the model that passed it.
            JObject Find(JObject model) => model["tasks"].Children<JObject>()
                .FirstOrDefault(t => (string)t["type"] == type && (condition == null || condition(t)));
            return Find(WaitFor(model => Find(model) != null, seconds));
        }

        /// <summary>
        /// Answers a task the way a UI does.
        /// </summary>
        public void Answer(JObject task, object result)
        {
            var answer = Call("setTaskResult", new { id = (string)task["id"], result });
            if (answer["error"] != null)
            {
                throw new IOException(answer.ToString());
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
