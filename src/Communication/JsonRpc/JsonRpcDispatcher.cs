/*
 * Runs one parsed JSON-RPC message on a service object through reflection. Handle checks the
 * message shape. Invoke looks the method up in a per-type cache from MethodsOf and enforces the
 * main-connection rule. Bind builds the argument array with Convert and DefaultOf. Failures meant
 * for the caller are thrown as RpcException with a code; any other exception is answered as
 * InternalError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc;
using Shared.Communication.SimpleSync;
using Shared.Debug;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// Runs one JSON-RPC 2.0 request on a service object: its public methods are called by their
    /// exact C# name, and parameters bind by name, by position, from a single bare value, or take
    /// their defaults when params is missing or null.
    /// </summary>
    public static class JsonRpcDispatcher
    {
        /// <summary>
        /// The first five are the standard JSON-RPC 2.0 codes; -32000 lies in the server-defined
        /// range and marks a main-connection-only method called elsewhere.
        /// </summary>
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;
        public const int MainConnectionOnly = -32000;

        /// <summary>
        /// Callable methods per service type, built on the first call for that type and then shared
        /// by all threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> Methods =
            new ConcurrentDictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>
        /// Returns the response, or null for a notification (a request without id). An invalid
        /// request is always answered, with a null id when it has none.
        /// </summary>
        public static JObject Handle(IJsonRpcService service, JToken message, bool isMainConnection)
        {
            var request = message as JObject;
            var id = request?["id"];
            try
            {
                // A non-object message gives a null request, and a missing or non-string method
                // gives a Type other than String, so all three are InvalidRequest.
                if (request?["method"]?.Type != JTokenType.String)
                {
                    throw new RpcException(InvalidRequest, "Invalid request");
                }
                var result = Invoke(service, (string)request["method"], request["params"], isMainConnection);
                // An explicit "id": null is a JValue rather than C# null, so that message is
                // answered; only a missing id makes a notification, which still runs but gets no
                // response.
                return id == null ? null : new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
            }
            catch (Exception e)
            {
                var code = (e as RpcException)?.Code ?? InternalError;
                Log.Debug($"JSON-RPC error {code}: {e.Message}");
                // Errors for notifications are dropped, except InvalidRequest, which is answered
                // with a null id because the message may have had no readable id.
                return id == null && code != InvalidRequest ? null : Error(id, code, e.Message);
            }
        }

        public static JObject Error(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id ?? JValue.CreateNull(),
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            };
        }

        private static JToken Invoke(IJsonRpcService service, string name, JToken parameters, bool isMainConnection)
        {
            // Lookup uses the exact, case-sensitive C# name.
            if (!MethodsOf(service.GetType()).TryGetValue(name, out var method))
            {
                throw new RpcException(MethodNotFound, $"Method not found: '{name}'");
            }
            // A method without the attribute, or with false, runs on any connection.
            if (!isMainConnection && (method.GetCustomAttribute<AllowOnlyOnMainConnectionAttribute>()?.Value ?? false))
            {
                throw new RpcException(MainConnectionOnly, $"'{name}' is only allowed on the main connection");
            }
            var args = Bind(method.GetParameters(), parameters);
            object result;
            try
            {
                result = method.Invoke(service, args);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps the method's own exception; the caller gets only the inner
                // message, and the full exception goes to the log.
                Log.Warn($"JSON-RPC '{name}' failed: {e.InnerException}");
                throw new RpcException(InternalError, e.InnerException?.Message ?? e.Message);
            }
            return method.ReturnType == typeof(void) || result == null ? JValue.CreateNull() : JToken.FromObject(result);
        }

        private static Dictionary<string, MethodInfo> MethodsOf(Type type)
        {
            // Leaves out property and event accessors (special names), methods declared on object
            // and Dispose; overloads keep only the first method of each name, and GetMethods
            // returns methods in no guaranteed order.
            return Methods.GetOrAdd(type, t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object) && m.Name != nameof(IDisposable.Dispose))
                .GroupBy(m => m.Name)
                .ToDictionary(g => g.Key, g => g.First()));
        }

        private static object[] Bind(ParameterInfo[] parameters, JToken values)
        {
            // Every argument starts at its default, so any parameter not supplied keeps its
            // declared default or its type's zero value.
            var args = parameters.Select(DefaultOf).ToArray();
            if (values == null || values.Type == JTokenType.Null)
            {
                return args;
            }
            if (values is JArray array)
            {
                // Fewer items than parameters is allowed: for f(int a, int b = 5), [1] gives a=1,
                // b=5, while [1,2,3] is InvalidParams.
                if (array.Count > parameters.Length)
                {
                    throw new RpcException(InvalidParams, $"Too many parameters: {array.Count}");
                }
                for (var i = 0; i < array.Count; i++)
                {
                    args[i] = Convert(array[i], parameters[i]);
                }
            }
            else if (values is JObject named)
            {
                // One parameter that the object does not name receives the whole object.
                if (parameters.Length == 1 && named.GetValue(parameters[0].Name, StringComparison.OrdinalIgnoreCase) == null)
                {
                    // For Set(Settings s) with params {"volume":3}, no member is named s, so the
                    // whole object converts to Settings.
                    args[0] = Convert(named, parameters[0]);
                    return args;
                }
                for (var i = 0; i < parameters.Length; i++)
                {
                    // Names match case-insensitively and unknown members are ignored: {"Count":2}
                    // binds count, and an extra {"x":1} is skipped.
                    var value = named.GetValue(parameters[i].Name, StringComparison.OrdinalIgnoreCase);
                    if (value != null)
                    {
                        args[i] = Convert(value, parameters[i]);
                    }
                }
            }
            else if (parameters.Length == 1)
            {
                args[0] = Convert(values, parameters[0]);
            }
            else
            {
                throw new RpcException(InvalidParams, $"A single value cannot bind {parameters.Length} parameters");
            }
            return args;
        }

        private static object DefaultOf(ParameterInfo parameter)
        {
            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }
            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }

        private static object Convert(JToken value, ParameterInfo parameter)
        {
            var type = parameter.ParameterType;
            if (value.Type == JTokenType.Null)
            {
                // A JSON null means "not given", so an int parameter receives its declared default
                // or 0 rather than failing.
                return DefaultOf(parameter);
            }
            // JToken-typed parameters get the raw token, but only of a matching kind: a JArray
            // parameter rejects an object.
            if (typeof(JToken).IsAssignableFrom(type))
            {
                return type.IsInstanceOfType(value)
                    ? value
                    : throw new RpcException(InvalidParams, $"'{parameter.Name}' must be a JSON {type.Name}");
            }
            try
            {
                return value.ToObject(type);
            }
            catch (Exception e)
            {
                // A failed conversion, such as "abc" for an int, becomes InvalidParams naming the
                // parameter.
                throw new RpcException(InvalidParams, $"'{parameter.Name}': {e.Message}");
            }
        }
    }
}
