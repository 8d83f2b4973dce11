// Stand-in for the controller server: an answer other than 2xx, written as JSON {message} (or the
// given body) by the request guard.
using System;
using System.Text.Json.Nodes;

namespace Stubs.Controller
{
    internal sealed class Reply : Exception
    {
        public Reply(int status, string message, JsonObject body = null) : base(message)
        {
            Status = status;
            Body = body ?? new JsonObject { ["message"] = message };
        }

        public int Status { get; }
        public JsonObject Body { get; }
        public string Location { get; set; }
    }
}
