// Stand-in for a gateway: one client connection of the gateway stand-in (see Program.cs).
using System;
using System.Buffers.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Gateway
{
    /// <summary>
    /// One tunnel connection. login / update-tokens are checked from the token payloads (compact
    /// JWTs, signature not checked) and answered {"status":"TunnelUp"} or an error -32001..-32006.
    /// A claim remedy (otp, password, reason) is asked after each accepted login or update-tokens
    /// until the claims or untrusted claims token holds the claim "remedy.--claim" (the controller
    /// adds otp.* and password.*, the client reason.*); only then READY, a PING (then every 10 s;
    /// PONG checked) and ROUTES. "echo" answers its params back.
    /// </summary>
    internal sealed class GatewaySession
    {
        private const byte Ctrl = 250, Ready = 0, Ping = 2, Pong = 3, RoutesType = 5, JsonRpc = 7, Fragment = 8, Zlib = 2;
        private const int MaxFragmentData = 65529;
        /// <summary>Sent as the first byte after the handshake; the shim reports it.</summary>
        private const byte ProtocolVersion = 1;

        private SslStream _ssl;
        private string _claims, _entitlement, _untrusted;
        private bool _loggedIn, _ready, _messageSent;
        private int _nextId = 1000;
        private byte[] _ping;
        private Timer _pinger;
        private MemoryStream _fragments = new MemoryStream();

        public void Run(TcpClient client)
        {
            try
            {
                var policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
                policy.CustomTrustStore.Add(Program.Ca);
                _ssl = new SslStream(client.GetStream(), false);
                _ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
                {
                    ServerCertificate = Program.Certificate,
                    ClientCertificateRequired = true,
                    CertificateChainPolicy = policy,
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    {
                        if (errors != SslPolicyErrors.None)
                        {
                            Console.WriteLine($"client certificate rejected: {errors}");
                        }
                        return errors == SslPolicyErrors.None;
                    }
                });
                _ssl.WriteByte(ProtocolVersion);
                Console.WriteLine($"client connected: {_ssl.RemoteCertificate.Subject}");
                Program.Sessions[this] = true;
                var header = new byte[4];
                while (true)
                {
                    _ssl.ReadExactly(header);
                    var payload = new byte[header[2] << 8 | header[3]];
                    _ssl.ReadExactly(payload);
                    try
                    {
                        if (header[0] == Ctrl)
                        {
                            Handle(header[1], payload);
                        }
                    }
                    catch (Exception e) when (e is JsonException || e is InvalidDataException)
                    {
                        Console.WriteLine($"unreadable message: {e.Message}");
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException)
            {
                Console.WriteLine($"client disconnected: {e.Message}");
            }
            finally
            {
                Program.Sessions.TryRemove(this, out _);
                _pinger?.Dispose();
                client.Dispose();
            }
        }

        private void Handle(byte subtype, byte[] payload)
        {
            switch (subtype)
            {
                case Pong:
                    Console.WriteLine(_ping != null && payload.SequenceEqual(_ping) ? "PONG ok" : "PONG wrong");
                    break;
                case JsonRpc when payload.Length > 1:
                    Json(payload[0], payload[1..]);
                    break;
                case Fragment when payload.Length > 6:
                    // [inner subtype][compression][bytes still to come, 4 big-endian][data]
                    _fragments.Write(payload, 6, payload.Length - 6);
                    if ((payload[2] | payload[3] | payload[4] | payload[5]) == 0)
                    {
                        var data = _fragments.ToArray();
                        _fragments = new MemoryStream();
                        Console.WriteLine($"reassembled {data.Length} bytes");
                        if (payload[0] == JsonRpc)
                        {
                            Json(payload[1], data);
                        }
                    }
                    break;
            }
        }

        private void Json(byte compression, byte[] data)
        {
            if (compression == Zlib)
            {
                using var inflated = new MemoryStream();
                using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    zlib.CopyTo(inflated);
                }
                data = inflated.ToArray();
            }
            var message = JObject.Parse(Encoding.UTF8.GetString(data));
            var method = (string)message["method"];
            var id = message["id"];
            switch (method)
            {
                case null:
                    Console.WriteLine($"reply to {id}: {message["result"] ?? message["error"]}");
                    break;
                case "login":
                case "update-tokens":
                    Tokens(method, message["params"] as JObject ?? new JObject(), id);
                    break;
                case "echo":
                    Console.WriteLine($"echo {data.Length} bytes");
                    SendJson(new JObject { ["jsonrpc"] = "2.0", ["result"] = message["params"], ["id"] = id });
                    break;
                default:
                    SendError(id, -32601, $"unknown method {method}");
                    break;
            }
        }

        private void Tokens(string method, JObject parameters, JToken id)
        {
            var update = method == "update-tokens";
            if (update && !_loggedIn)
            {
                Refuse(method, id, -32004, "no session for update-tokens");
                return;
            }
            var claims = (string)parameters["claimsToken"] ?? (update ? _claims : null);
            var entitlement = (string)parameters["entitlementToken"] ?? (update ? _entitlement : null);
            var untrusted = (string)parameters["untrustedClaimsToken"] ?? (update ? _untrusted : null);
            var version = (int?)parameters["version"];
            var claimsPayload = Payload(claims);
            var entitlementPayload = Payload(entitlement);
            var untrustedPayload = Payload(untrusted);
            var site = (string)entitlementPayload?.SelectToken("site.name");
            if (Program.ApiVersion != null && version != null && version != Program.ApiVersion)
                Refuse(method, id, -32006, $"API version {version} is not {Program.ApiVersion}");
            else if (claimsPayload == null)
                Refuse(method, id, -32002, "claims token missing or unreadable");
            else if (Expired(claimsPayload))
                Refuse(method, id, -32001, "claims token expired");
            else if (entitlementPayload == null || Expired(entitlementPayload))
                Refuse(method, id, -32003, "entitlement token missing, unreadable or expired");
            else if (site != Program.Site)
                Refuse(method, id, -32003, $"entitlement token is for site '{site}'");
            else if (untrusted != null && untrustedPayload == null)
                Refuse(method, id, -32005, "untrusted claims token unreadable");
            else
            {
                (_claims, _entitlement, _untrusted, _loggedIn) = (claims, entitlement, untrusted, true);
                Console.WriteLine($"{method} ok");
                SendJson(new JObject { ["jsonrpc"] = "2.0", ["result"] = new JObject { ["status"] = "TunnelUp" }, ["id"] = id });
                LetIn(claimsPayload, untrustedPayload);
            }
        }

        /// <summary>
        /// A command of the stand-in's standard input, sent once the client is logged in, for its
        /// current claims token: token-renewal, token-revocation SECONDS or session-removed REASON
        /// (which also ends its session here).
        /// </summary>
        public void Command(string line)
        {
            var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (!_loggedIn || words.Length == 0)
                return;
            var tokenId = (string)Payload(_claims)?["jti"];
            if (words[0] == "token-renewal")
                Request(words[0], new JObject { ["tokenId"] = tokenId });
            else if (words[0] == "token-revocation" && words.Length == 2 && int.TryParse(words[1], out var seconds))
                Request(words[0], new JObject { ["tokenId"] = tokenId, ["secondsLeft"] = seconds });
            else if (words[0] == "session-removed")
            {
                _loggedIn = false;
                Request(words[0], new JObject { ["reason"] = words.Length == 2 ? words[1] : null });
            }
            else
                Console.WriteLine($"unknown command: {line}");
        }

        private void LetIn(JObject claims, JObject untrusted)
        {
            var claimRemedy = Program.Remedy == "otp" || Program.Remedy == "password" || Program.Remedy == "reason";
            if (claimRemedy && !new[] { claims, untrusted }.Any(t => t != null && t.Descendants().OfType<JProperty>().Any(p => p.Name == Program.Remedy + "." + Program.Claim)))
            {
                var properties = new JObject { ["claimSuffix"] = Program.Claim, ["providerId"] = claims["providerId"], ["providerName"] = claims["provider"] };
                var (method, parameters) = Program.Remedy switch
                {
                    "otp" => ("otp", new JObject { ["message"] = $"Enter a one-time code to reach site {Program.Site}.", ["remedyProperties"] = properties }),
                    "password" => ("renew-password", new JObject { ["message"] = $"Enter your password again to reach site {Program.Site}.", ["remedyProperties"] = properties }),
                    _ => ("reason", new JObject { ["message"] = $"Give a reason for using site {Program.Site}.", ["claimSuffix"] = Program.Claim })
                };
                Request(method, parameters);
                return;
            }
            if (Program.Remedy == "message" && !_messageSent)
            {
                _messageSent = true;
                Request("display-message", new JObject { ["message"] = $"Welcome {claims["username"] ?? claims["sub"]} to site {Program.Site}." });
            }
            if (_ready)
            {
                return;
            }
            _ready = true;
            Send(Ready, Array.Empty<byte>());
            Console.WriteLine("sent READY");
            _pinger = new Timer(_ => SendPing(), null, 0, 10000);
            if (Program.Routes != null)
            {
                SendRoutes();
            }
        }

        private void SendPing()
        {
            _ping = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            try
            {
                Send(Ping, _ping);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                _pinger?.Dispose();
            }
        }

        private void SendRoutes()
        {
            var entries = new MemoryStream();
            foreach (var route in Program.Routes)
            {
                var parts = route.Split('/');
                var address = IPAddress.Parse(parts[0]).GetAddressBytes();
                entries.WriteByte((byte)(address.Length == 4 ? 4 : 6));
                entries.WriteByte(byte.Parse(parts[1]));
                entries.Write(address);
            }
            Send(RoutesType, Body(entries.ToArray(), Program.Zlib));
            Console.WriteLine($"sent ROUTES {string.Join(",", Program.Routes)}{(Program.Zlib ? " zlib" : "")}");
        }

        private void Request(string method, JObject parameters)
        {
            SendJson(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters, ["id"] = _nextId++ });
            Console.WriteLine($"sent {method} request");
        }

        private void Refuse(string method, JToken id, int code, string text)
        {
            Console.WriteLine($"{method} refused {code}: {text}");
            SendError(id, code, text);
        }

        private void SendError(JToken id, int code, string text)
        {
            SendJson(new JObject { ["jsonrpc"] = "2.0", ["error"] = new JObject { ["code"] = code, ["message"] = text }, ["id"] = id });
        }

        private void SendJson(JObject message)
        {
            var text = JsonConvert.SerializeObject(message, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            var data = Encoding.ASCII.GetBytes(text);
            Send(JsonRpc, Body(data, Program.Zlib && data.Length > 100));
        }

        /// <summary>
        /// The compression byte followed by the data, zlib-packed when asked.
        /// </summary>
        private static byte[] Body(byte[] data, bool zlib)
        {
            var body = new MemoryStream();
            body.WriteByte(zlib ? Zlib : (byte)0);
            if (!zlib)
            {
                body.Write(data);
                return body.ToArray();
            }
            using (var packer = new ZLibStream(body, CompressionLevel.Optimal, true))
            {
                packer.Write(data);
            }
            return body.ToArray();
        }

        /// <summary>
        /// One packet, or for a payload over 65535 bytes (JSON-RPC only) fragments of about equal
        /// size, each [subtype][compression][bytes still to come][data].
        /// </summary>
        private void Send(byte subtype, byte[] payload)
        {
            lock (_ssl)
            {
                if (payload.Length <= 0xffff)
                {
                    _ssl.Write(new byte[] { Ctrl, subtype, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray());
                    return;
                }
                var length = payload.Length - 1;
                var count = (length + MaxFragmentData - 1) / MaxFragmentData;
                var size = (length + count - 1) / count;
                for (var pos = 1; pos < payload.Length; pos += size)
                {
                    var chunk = Math.Min(size, payload.Length - pos);
                    var left = payload.Length - pos - chunk;
                    var header = new byte[] { Ctrl, Fragment, (byte)((chunk + 6) >> 8), (byte)(chunk + 6), subtype, payload[0], (byte)(left >> 24), (byte)(left >> 16), (byte)(left >> 8), (byte)left };
                    _ssl.Write(header.Concat(payload.Skip(pos).Take(chunk)).ToArray());
                }
                Console.WriteLine($"sent {length} bytes in {count} fragments");
            }
        }

        private static bool Expired(JObject payload)
        {
            return payload["exp"] is JValue exp && exp.Type == JTokenType.Integer && (long)exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// The payload of a compact JWT (or of a bare base64url token), or null when unreadable.
        /// </summary>
        private static JObject Payload(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            var parts = token.Split('.');
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts.Length > 1 ? parts[1] : parts[0])));
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                return null;
            }
        }
    }
}
