// Stand-in for the controller server: the REST API the client core signs in with. Users,
// providers, sites and settings come from controller.json in the data folder, read again on every
// request; every answer is computed from the request (passwords, signatures, tokens, TOTP codes).
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Controller
{
    internal sealed class Controller
    {
        private readonly string _dir;
        private readonly int _port;
        private readonly ConcurrentDictionary<string, (string provider, DateTime expires)> _samlRequests = new();
        private readonly ConcurrentDictionary<string, bool> _usedAssertions = new();
        private readonly ConcurrentDictionary<string, (string user, DateTime expires)> _radiusStates = new();
        private readonly ConcurrentDictionary<string, bool> _enrolled = new();

        public Controller(string dir, int port)
        {
            _dir = dir;
            _port = port;
            var dataFile = Path.Combine(dir, "controller.json");
            if (!File.Exists(dataFile))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, "controller.json"), dataFile);
            }
            Ca = Crypto.LoadOrCreate(dir, "ca", key => Crypto.Ca(key, "CN=Controller stand-in CA"), null, 3650);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            Tls = Crypto.LoadOrCreate(dir, "tls", key => Crypto.Leaf(key, "CN=localhost", Crypto.ServerAuth, names), Ca, 800);
            UserCa = Crypto.LoadOrCreate(dir, "user-ca", key => Crypto.Ca(key, "CN=Controller stand-in user CA"), null, 3650);
            Crypto.LoadOrCreateTokenKey(dir);
            UserCertificate = WriteUserCertificate();
        }

        public X509Certificate2 Ca { get; }
        public X509Certificate2 Tls { get; }
        public X509Certificate2 UserCa { get; }

        /// <summary>
        /// "PATH (user)" of the PKCS#12 (no password) written for certificate sign-in, or null.
        /// </summary>
        public string UserCertificate { get; }

        private JsonObject Data => JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "controller.json"))).AsObject();

        private string BaseUrl => $"https://127.0.0.1:{_port}";

        /// <summary>
        /// base64url of {"spa","caFingerprint","identityProvider"} for the default provider.
        /// </summary>
        public string UrlConfig()
        {
            var providers = Providers(Data).ToList();
            var provider = providers.FirstOrDefault(p => (bool?)p["default"] == true) ?? providers.FirstOrDefault();
            var config = new JsonObject
            {
                ["spa"] = new JsonObject { ["name"] = null, ["key"] = null },
                ["caFingerprint"] = Convert.ToHexString(SHA256.HashData(Ca.RawData)),
                ["identityProvider"] = (string)provider?["name"]
            };
            return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(config.ToJsonString()));
        }

        public void Map(WebApplication app)
        {
            app.Use(Guard);
            app.MapGet("/certificate/ca", () => new JsonObject { ["certificate"] = Ca.ExportCertificatePem() });
            app.MapGet("/status", () => new JsonObject { ["apiVersion"] = (int?)Data["apiVersion"] ?? 1 });
            app.MapGet("/identity-providers", (HttpContext c) =>
            {
                var name = (string)c.Request.Query["name"];
                return new JsonArray(Providers(Data)
                    .Where(p => name == null ? (bool?)p["hidden"] != true : (string)p["name"] == name)
                    .Select(ProviderContract).ToArray<JsonNode>());
            });
            app.MapGet("/identity-providers/{id}", (string id) =>
                ProviderContract(Providers(Data).FirstOrDefault(p => Id(p) == id.ToLowerInvariant()) ?? throw new Reply(404, "There is no such identity provider.")));
            app.MapPost("/authentication", (JsonObject body) =>
            {
                var data = Data;
                var (user, provider) = Authenticate(data, body, true);
                return Authenticated(data, user, provider, body, false);
            });
            app.MapPost("/authentication/refresh", (HttpContext c) =>
            {
                var data = Data;
                if ((bool?)data["refresh"] == false)
                {
                    throw new Reply(404, "This controller does not refresh claims tokens.");
                }
                var claims = Claims(c);
                return new JsonObject { ["claimsToken"] = ClaimsToken(data, UserOf(data, claims), claims) };
            });
            app.MapPost("/authorization", (HttpContext c, JsonObject body) => Authorization(Data, Claims(c), body));
            app.MapPost("/certificate/vpn", (HttpContext c, JsonObject body) =>
                new JsonObject { ["certificate"] = Crypto.IssueFromPublicKey(Ca, (string)Claims(c)["dn"], (string)body["publicKey"]) });
            app.MapGet("/certificate/ca/next", (HttpContext c) =>
            {
                Claims(c);
                if ((bool?)Data["nextCa"] != true)
                {
                    throw new Reply(404, "There is no next CA.");
                }
                using var next = Crypto.LoadOrCreate(_dir, "ca-next", key => Crypto.Ca(key, "CN=Controller stand-in next CA"), null, 3650);
                return new JsonObject { ["certificate"] = next.ExportCertificatePem() };
            });
            app.MapPost("/device-scripts", (HttpContext c, JsonObject body) =>
            {
                Claims(c);
                return new JsonArray();
            });
            app.MapPost("/on-boarding/otp/seed", (JsonObject body) => Seed(Authenticate(Data, body, false).user));
            app.MapPost("/on-boarding/otp", (JsonObject body) =>
            {
                var data = Data;
                var (user, provider) = Authenticate(data, body, false);
                CheckSecondFactor(user, body);
                return Authenticated(data, user, provider, body, true);
            });
            app.MapPost("/otp/seed", (HttpContext c, JsonObject body) =>
            {
                var user = UserOf(Data, Claims(c));
                var password = (string)body["password"];
                if (password != null && password != (string)user["password"])
                {
                    throw new Reply(401, "The password is not valid.");
                }
                return Seed(user);
            });
            app.MapPost("/otp", (HttpContext c, JsonObject body) =>
            {
                var data = Data;
                var claims = Claims(c);
                var user = UserOf(data, claims);
                CheckSecondFactor(user, body);
                return RemedyClaimsToken(data, user, claims, "otp.", body);
            });
            app.MapPost("/enter-password", (HttpContext c, JsonObject body) =>
            {
                var data = Data;
                var claims = Claims(c);
                var user = UserOf(data, claims);
                var provider = Providers(data).FirstOrDefault(p => (string)p["name"] == (string)claims["provider"]);
                var name = (string)user["username"];
                var valid = body["password"] != null ? (string)body["password"] == (string)user["password"]
                    : body["signedData"] is JsonObject signedData ? (string)CertificateUser(data, signedData)?["username"] == name
                    : provider != null && (string)Assertion(provider, (string)body["samlResponse"])?["sub"] == name;
                if (!valid)
                {
                    throw new Reply(401, "The password is not valid.");
                }
                var answer = RemedyClaimsToken(data, user, claims, "password.", body);
                UseAssertion(body, (string)answer["claimsToken"]);
                return answer;
            });
            app.MapGet("/saml/idp", (HttpContext c) => SamlPage((string)c.Request.Query["rid"]));
        }

        /// <summary>
        /// Answers 406 for an API version other than the data file's; writes every Reply (other
        /// exceptions as 500).
        /// </summary>
        private async Task Guard(HttpContext c, Func<Task> next)
        {
            try
            {
                var version = Regex.Match(c.Request.Headers.Accept.ToString(), @"version=(\d+)");
                var supported = (int?)Data["apiVersion"] ?? 1;
                if (version.Success && c.Request.Path != "/certificate/ca" && int.Parse(version.Groups[1].Value) != supported)
                {
                    throw new Reply(406, $"API version {version.Groups[1].Value} is not supported; this controller speaks version {supported}.");
                }
                await next();
            }
            catch (Exception e) when (!c.Response.HasStarted)
            {
                var reply = e as Reply ?? new Reply(500, e.Message);
                c.Response.StatusCode = reply.Status;
                if (reply.Location != null)
                {
                    c.Response.Headers.Location = reply.Location;
                }
                c.Response.ContentType = "application/json";
                await c.Response.WriteAsync(reply.Body.ToJsonString());
            }
        }

        private static IEnumerable<JsonObject> List(JsonNode node)
        {
            return (node as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        }

        private static JsonNode Copy(JsonNode node)
        {
            return node?.DeepClone() ?? new JsonArray();
        }

        private static IEnumerable<JsonObject> Providers(JsonObject data)
        {
            return List(data["providers"]);
        }

        /// <summary>
        /// The "id" of a provider or site, else a GUID derived from its name.
        /// </summary>
        private static string Id(JsonObject entry)
        {
            return ((string)entry["id"] ?? new Guid(MD5.HashData(Encoding.UTF8.GetBytes((string)entry["name"]))).ToString()).ToLowerInvariant();
        }

        private static JsonObject ProviderContract(JsonObject provider)
        {
            return new JsonObject
            {
                ["id"] = Id(provider),
                ["name"] = (string)provider["name"],
                ["displayName"] = (string)provider["displayName"] ?? (string)provider["name"],
                ["type"] = (string)provider["type"],
                ["default"] = (bool?)provider["default"] ?? false,
                ["redirectUrl"] = null
            };
        }

        private static JsonObject User(JsonObject data, string name)
        {
            return List(data["users"]).FirstOrDefault(user => (string)user["username"] == name);
        }

        private static JsonObject UserOf(JsonObject data, JsonObject claims)
        {
            return User(data, (string)claims["sub"]) ?? throw new Reply(401, "The user of the claims token is unknown.");
        }

        private static bool Allowed(JsonObject user, JsonObject provider)
        {
            return (user["providers"] as JsonArray)?.Any(name => (string)name == (string)provider["name"]) == true;
        }

        /// <summary>
        /// The verified claims token of the bearer header; 401 without one.
        /// </summary>
        private static JsonObject Claims(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            var claims = header.StartsWith("Bearer ") ? Crypto.Verify(header.Substring(7)) : null;
            if (claims?["dn"] == null)
            {
                throw new Reply(401, "The claims token is missing, not valid or expired.");
            }
            return claims;
        }

        /// <summary>
        /// Checks the primary sign-in of the request for its provider; with needCookie a provider
        /// with on-boarding also needs a valid on-boarding cookie (else 412).
        /// </summary>
        private (JsonObject user, JsonObject provider) Authenticate(JsonObject data, JsonObject body, bool needCookie)
        {
            var id = ((string)body["providerId"])?.ToLowerInvariant();
            var provider = Providers(data).FirstOrDefault(p => Id(p) == id) ??
                           Providers(data).FirstOrDefault(p => (string)p["name"] == (string)body["providerName"]) ??
                           throw new Reply(400, "Unknown identity provider.");
            JsonObject user = null;
            switch ((string)provider["type"])
            {
                case "Credentials":
                    user = User(data, (string)body["username"]);
                    if (user != null && (string)user["password"] != (string)body["password"])
                    {
                        user = null;
                    }
                    break;
                case "Certificate":
                    user = CertificateUser(data, body["signedData"] as JsonObject);
                    break;
                case "Saml":
                    var assertion = Assertion(provider, (string)body["samlResponse"]) ?? throw SamlRedirect(provider);
                    user = User(data, (string)assertion["sub"]);
                    break;
            }
            if (user == null || !Allowed(user, provider))
            {
                throw new Reply(401, "The sign-in was not accepted.");
            }
            if (needCookie && (bool?)provider["onBoarding"] == true)
            {
                var cookie = Crypto.Verify((string)body["onBoardingCookie"]);
                if ((string)cookie?["typ"] != "onBoarding" || (string)cookie["sub"] != (string)user["username"] ||
                    (string)cookie["provider"] != (string)provider["name"] || (string)cookie["deviceId"] != (string)body["deviceId"])
                {
                    var factor = user["secondFactor"] != null;
                    throw new Reply(412, "On-boarding is required.", new JsonObject
                    {
                        ["otpRequired"] = factor,
                        ["otpMessage"] = "This device needs a second factor once.",
                        ["message"] = factor ? "On-boarding is required." : "No second factor is set up for this user."
                    });
                }
            }
            return (user, provider);
        }

        /// <summary>
        /// The user named by the signed data's certificate when it chains to the user CA, the
        /// signature over data is right and its time stamp is within 5 minutes; else null.
        /// </summary>
        private JsonObject CertificateUser(JsonObject data, JsonObject signedData)
        {
            try
            {
                using var certificate = X509Certificate2.CreateFromPem((string)signedData["certificate"]);
                using var key = certificate.GetRSAPublicKey();
                var text = (string)signedData["data"];
                var stamp = JsonNode.Parse(text)["timestamp"].GetValue<DateTime>().ToUniversalTime();
                var valid = Crypto.ChainsTo(certificate, UserCa) && Math.Abs((DateTime.UtcNow - stamp).TotalMinutes) <= 5 &&
                            key.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String((string)signedData["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return valid ? User(data, certificate.GetNameInfo(X509NameType.SimpleName, false)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A new sign-in request: 303 to the IdP page for it.
        /// </summary>
        private Reply SamlRedirect(JsonObject provider)
        {
            var rid = Guid.NewGuid().ToString("N");
            _samlRequests[rid] = ((string)provider["name"], DateTime.UtcNow.AddMinutes(10));
            return new Reply(303, "Continue the sign-in in the browser.") { Location = $"{BaseUrl}/saml/idp?rid={rid}" };
        }

        /// <summary>
        /// The assertion's payload when it is signed by this controller, not expired, not used
        /// before, for this provider and answers an open sign-in request; else null.
        /// </summary>
        private JsonObject Assertion(JsonObject provider, string samlResponse)
        {
            var assertion = Crypto.Verify(samlResponse);
            return (string)assertion?["typ"] == "saml" && (string)assertion["provider"] == (string)provider["name"] &&
                   !_usedAssertions.ContainsKey((string)assertion["jti"] ?? "") &&
                   _samlRequests.TryGetValue((string)assertion["rid"] ?? "", out var request) && request.expires > DateTime.UtcNow
                ? assertion
                : null;
        }

        /// <summary>
        /// Marks the request's assertion used, so a replay is refused, and keeps its sign-in
        /// request open until the new claims token expires, so the IdP page answers it again for a
        /// renewal; returns the claims token.
        /// </summary>
        private string UseAssertion(JsonObject body, string claimsToken)
        {
            var assertion = Crypto.Decode((string)body["samlResponse"]);
            var rid = (string)assertion?["rid"] ?? "";
            if (_samlRequests.TryGetValue(rid, out var request))
            {
                _usedAssertions[(string)assertion["jti"] ?? ""] = true;
                _samlRequests[rid] = (request.provider, DateTimeOffset.FromUnixTimeSeconds((long)Crypto.Decode(claimsToken)["exp"]).UtcDateTime);
            }
            return claimsToken;
        }

        /// <summary>
        /// The IdP page: posts an assertion for the provider's samlUser to the client's endpoint.
        /// </summary>
        private IResult SamlPage(string rid)
        {
            if (rid == null || !_samlRequests.TryGetValue(rid, out var request) || request.expires < DateTime.UtcNow)
            {
                return Results.Content("<html><body>Unknown or expired sign-in request.</body></html>", "text/html", null, 400);
            }
            var provider = Providers(Data).First(p => (string)p["name"] == request.provider);
            // The assertion here is a JSON token signed by this stub for the provider's samlUser,
            // issued without any sign-in on the page and posted to a fixed local endpoint. A SAML
            // identity provider instead authenticates the user and posts a signed XML response to
            // the service provider's assertion consumer URL.
            var assertion = Crypto.Sign(new JsonObject
            {
                ["typ"] = "saml",
                ["jti"] = Guid.NewGuid().ToString(),
                ["sub"] = (string)provider["samlUser"],
                ["rid"] = rid,
                ["provider"] = request.provider,
                ["exp"] = Crypto.Now + 300
            });
            return Results.Content("<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\">" +
                                   "<form method=\"post\" action=\"http://127.0.0.1:29001/saml\">" +
                                   $"<input type=\"hidden\" name=\"SAMLResponse\" value=\"{assertion}\">" +
                                   "<noscript><button type=\"submit\">Continue</button></noscript></form></body></html>", "text/html");
        }

        /// <summary>
        /// Signs claims with a new id, issue time and the user's (or the data file's) lifetime.
        /// </summary>
        private static string ClaimsToken(JsonObject data, JsonObject user, JsonObject claims)
        {
            claims["jti"] = Guid.NewGuid().ToString();
            claims["iat"] = Crypto.Now;
            claims["exp"] = Crypto.Now + ((int?)user["claimsTokenSeconds"] ?? (int?)data["claimsTokenSeconds"] ?? 3600);
            return Crypto.Sign(claims);
        }

        private static JsonObject RemedyClaimsToken(JsonObject data, JsonObject user, JsonObject claims, string prefix, JsonObject body)
        {
            var suffix = (string)body["claimSuffix"] ?? throw new Reply(400, "The claim suffix is missing.");
            claims[prefix + suffix] = Crypto.Now;
            return new JsonObject { ["claimsToken"] = ClaimsToken(data, user, claims) };
        }

        private JsonObject Authenticated(JsonObject data, JsonObject user, JsonObject provider, JsonObject body, bool withCookie)
        {
            var name = (string)user["username"];
            var providerName = (string)provider["name"];
            var deviceId = (string)body["deviceId"];
            var days = (int?)user["passwordExpiresInDays"];
            return new JsonObject
            {
                ["claimsToken"] = UseAssertion(body, ClaimsToken(data, user, new JsonObject
                {
                    ["sub"] = name,
                    ["dn"] = $"CN={name},OU={providerName}",
                    ["username"] = name,
                    ["firstName"] = (string)user["firstName"],
                    ["lastName"] = (string)user["lastName"],
                    ["provider"] = providerName,
                    ["providerId"] = Id(provider),
                    ["deviceId"] = deviceId
                })),
                ["onBoardingCookie"] = withCookie
                    ? Crypto.Sign(new JsonObject { ["typ"] = "onBoarding", ["sub"] = name, ["provider"] = providerName, ["deviceId"] = deviceId, ["exp"] = Crypto.Now + 30 * 86400 })
                    : null,
                ["passwordWarning"] = days <= 14
                    ? new JsonObject { ["message"] = $"Your password expires in {days} day(s).", ["expires"] = DateTime.UtcNow.AddDays(days.Value).ToString("o") }
                    : null,
                ["onDemandClaims"] = Copy(data["onDemandClaims"]),
                ["deviceScriptChecksums"] = new JsonArray(),
                ["dnsServers"] = Copy(data["dnsServers"]),
                ["dnsSearchDomains"] = Copy(data["dnsSearchDomains"]),
                ["blockLocalDnsRequests"] = (bool?)data["blockLocalDnsRequests"] ?? false,
                ["fipsEnabled"] = (bool?)data["fipsEnabled"] ?? false,
                ["inactivityTimeoutMinutes"] = (int?)data["inactivityTimeoutMinutes"] ?? 0
            };
        }

        /// <summary>
        /// One entitlement token and UI info per site of the user. The device's answers to the
        /// on-demand claims ("onDemand" in the untrusted claims) and its "reason.*" claims show as
        /// entitlement conditions.
        /// </summary>
        private static JsonObject Authorization(JsonObject data, JsonObject claims, JsonObject body)
        {
            var user = UserOf(data, claims);
            var index = List(data["users"]).ToList().IndexOf(user) + 10;
            var asked = List(data["onDemandClaims"]).Select(claim => (string)claim["name"]).ToList();
            var untrusted = Crypto.Decode((string)body?["untrustedClaimsToken"]) ?? new JsonObject();
            var conditions = ((untrusted["onDemand"] as JsonObject) ?? new JsonObject()).Where(claim => asked.Contains(claim.Key))
                .Concat(untrusted.Where(claim => claim.Key.StartsWith("reason.")))
                .Select(claim => $"{claim.Key}: {claim.Value}").ToList();
            var tokens = new JsonArray();
            var infos = new JsonArray();
            foreach (var site in List(data["sites"]).Where(s => (user["sites"] as JsonArray)?.Any(n => (string)n == (string)s["name"]) == true))
            {
                tokens.Add(Crypto.Sign(new JsonObject
                {
                    ["jti"] = Guid.NewGuid().ToString(),
                    ["iat"] = Crypto.Now,
                    ["exp"] = (long)claims["exp"],
                    ["claimsTokenId"] = (string)claims["jti"],
                    ["sub"] = (string)claims["sub"],
                    ["site"] = new JsonObject
                    {
                        ["id"] = Id(site),
                        ["name"] = (string)site["name"],
                        ["spaKey"] = (string)site["spaKey"],
                        ["apiVersion"] = (int?)site["apiVersion"] ?? 1,
                        ["entitlementBasedRouting"] = (bool?)site["entitlementBasedRouting"] ?? false,
                        ["routes"] = Copy(site["routes"]),
                        ["excludedRoutes"] = Copy(site["excludedRoutes"]),
                        ["gateways"] = Copy(site["gateways"])
                    },
                    ["entitlement"] = new JsonObject
                    {
                        ["allocatedIpv4"] = site["ipv4Prefix"] == null ? null : (string)site["ipv4Prefix"] + index,
                        ["allocatedIpv6"] = site["ipv6Prefix"] == null ? null : (string)site["ipv6Prefix"] + index.ToString("x")
                    }
                }));
                var entitlements = Copy(site["entitlements"]).AsArray();
                foreach (var entitlement in entitlements.OfType<JsonObject>())
                {
                    if (!(entitlement["conditions"] is JsonArray list))
                    {
                        entitlement["conditions"] = list = new JsonArray();
                    }
                    conditions.ForEach(condition => list.Add(condition));
                }
                infos.Add(new JsonObject { ["siteName"] = (string)site["name"], ["connectedGateway"] = null, ["entitlements"] = entitlements });
            }
            return new JsonObject
            {
                ["entitlementTokens"] = tokens,
                ["uiInfos"] = infos,
                ["ringfenceRules"] = Copy(data["ringfenceRules"]),
                ["messageOfTheDay"] = (string)data["messageOfTheDay"],
                ["clientUpdateUrl"] = (string)data["clientUpdateUrl"],
                ["tamperProofing"] = (bool?)data["tamperProofing"] ?? false
            };
        }

        /// <summary>
        /// The second-factor seed of the user's "secondFactor" (totp, radius or push).
        /// </summary>
        private JsonObject Seed(JsonObject user)
        {
            var name = (string)user["username"];
            switch ((string)user["secondFactor"])
            {
                case "totp":
                    var secret = (string)user["totpSecret"];
                    return _enrolled.ContainsKey(name)
                        ? new JsonObject { ["type"] = "Totp", ["message"] = "Enter the code of your authenticator app." }
                        : new JsonObject
                        {
                            ["type"] = "Totp",
                            ["message"] = "Add this account to your authenticator app, then enter its code.",
                            ["secret"] = secret,
                            ["barcode"] = "",
                            ["otpAuthUrl"] = $"otpauth://totp/Controller:{Uri.EscapeDataString(name)}?secret={secret}&issuer=Controller"
                        };
                case "radius":
                    var state = Guid.NewGuid().ToString("N");
                    _radiusStates[state] = (name, DateTime.UtcNow.AddSeconds(60));
                    return new JsonObject { ["type"] = "Radius", ["state"] = state, ["message"] = "Enter the code of your token." };
                case "push":
                    return new JsonObject { ["type"] = "Push", ["message"] = "Approve the sign-in on your phone.", ["timeout"] = 30, ["sendPassword"] = false };
                default:
                    throw new Reply(400, "No second factor is set up for this user.");
            }
        }

        /// <summary>
        /// totp: the code of the user's secret; radius: an open challenge of this user (used up by
        /// any answer) and that code; push: the user's pushApproved flag. 401 otherwise.
        /// </summary>
        private void CheckSecondFactor(JsonObject user, JsonObject body)
        {
            var name = (string)user["username"];
            switch ((string)user["secondFactor"])
            {
                case "radius":
                    if (!_radiusStates.TryRemove((string)body["state"] ?? "", out var challenge) || challenge.user != name || challenge.expires < DateTime.UtcNow)
                    {
                        throw new Reply(401, "The challenge is unknown or has expired.");
                    }
                    goto case "totp";
                case "totp":
                    if (!Crypto.CheckTotp((string)user["totpSecret"], (string)body["otp"]))
                    {
                        throw new Reply(401, "The code is not valid.");
                    }
                    _enrolled[name] = true;
                    return;
                case "push":
                    if ((bool?)user["pushApproved"] != true)
                    {
                        throw new Reply(401, "The sign-in was denied on the phone.");
                    }
                    return;
                default:
                    throw new Reply(401, "No second factor is set up for this user.");
            }
        }

        /// <summary>
        /// user.p12 for the first user allowed on a certificate provider, issued by the user CA.
        /// </summary>
        private string WriteUserCertificate()
        {
            var data = Data;
            var providers = Providers(data).Where(p => (string)p["type"] == "Certificate").ToList();
            var user = List(data["users"]).FirstOrDefault(u => providers.Any(p => Allowed(u, p)));
            if (user == null)
            {
                return null;
            }
            var path = Path.Combine(_dir, "user.p12");
            if (!File.Exists(path))
            {
                using var key = RSA.Create(2048);
                using var certificate = Crypto.Issue(UserCa, Crypto.Leaf(key, "CN=" + (string)user["username"], Crypto.ClientAuth), 365);
                using var withKey = certificate.CopyWithPrivateKey(key);
                File.WriteAllBytes(path, withKey.Export(X509ContentType.Pkcs12));
            }
            return $"{path} ({(string)user["username"]})";
        }
    }
}
