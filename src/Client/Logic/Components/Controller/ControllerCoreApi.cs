/*
 * Every public call takes one path: Send adds the Accept header with ApiVersion and any claims
 * token as a bearer header, runs the request under its own deadline, and returns the text or maps
 * the failure to an exception; Parse then reads the text. Calls share the HttpClient, the URL and
 * CA it was built for, and the cookie container. GetCaCertificate and RetrieveProviderNames
 * connect themselves; every other call needs Initialize or ReinitializeFetcher first, else Send
 * throws IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller's REST API over HTTPS. After Initialize or ReinitializeFetcher the server
    /// must chain to the given CA (as the only root) and match the host name, else
    /// CertificateInvalidException. Connection failures and time-outs become IOException,
    /// non-2xx answers the HttpException family. Cookies the server sets are sent back until
    /// CleanUp.
    /// </summary>
    public class ControllerCoreApi : ICaCertificateFetcher, IVpnCertificateFetcher
    {
        /// <summary>
        /// Sent as "Accept: application/json; version=N" until Initialize negotiates another.
        /// </summary>
        public const int ClientApiVersion = 1;

        /// <summary>
        /// Null members of a request object are left out of the JSON, so optional values such as a
        /// missing claim suffix are omitted rather than sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings RequestSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        /// <summary>
        /// Date-like strings stay strings when an answer becomes a JObject, so they reach the
        /// contracts exactly as sent.
        /// </summary>
        private static readonly JsonSerializerSettings AnswerSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// It is also the TCP connect time-out of every client built here and the default
        /// per-request deadline in Send.
        /// </summary>
        private readonly int _connectionTimeout;
        /// <summary>
        /// Every handler built while this container lives uses it, including GetCaCertificate's
        /// throw-away client; CleanUp swaps in a new one.
        /// </summary>
        private CookieContainer _cookies = new CookieContainer();
        private HttpClient _client;
        private Uri _url;
        private string _caCertificate;

        /// <summary>
        /// connectionTimeout is in seconds.
        /// </summary>
        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
            ApiVersion = ClientApiVersion;
        }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// The version the controller answered on Initialize; kept over CleanUp.
        /// </summary>
        public int ApiVersion { get; set; }

        /// <summary>
        /// GET /status. A 406 (version not supported) throws ApiVersionIncompatibleException.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            Connect(controllerUrl, caCertificate);
            // The version is reset before the status call so the request carries ClientApiVersion,
            // not a version negotiated with an earlier controller.
            ApiVersion = ClientApiVersion;
            try
            {
                // An empty body, which Parse turns into null, or a missing or null apiVersion
                // falls back to ClientApiVersion.
                ApiVersion = (int?)Parse<JObject>(Send(HttpMethod.Get, "status"))?["apiVersion"] ?? ClientApiVersion;
            }
            catch (HttpNotAcceptableException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            // This is reached only after a successful status call, so any exception above leaves
            // IsInitialized as it was.
            IsInitialized = true;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            Connect(controllerUrl, caCertificate);
            ApiVersion = apiVersion;
            IsInitialized = true;
        }

        public void CleanUp()
        {
            IsInitialized = false;
            _client?.Dispose();
            _client = null;
            // A fresh container drops the session's cookies; ApiVersion stays, and with _client
            // null the next RetrieveProviderNames reconnects.
            _cookies = new CookieContainer();
        }

        /// <summary>
        /// The listed providers; a 406 throws ApiVersionIncompatibleException.
        /// </summary>
        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl, string caCertificate)
        {
            // It reconnects when there is no client or when the URL or CA text has changed; the
            // same PEM with other line endings counts as a change.
            if (_client == null || _url != controllerUrl.Url || _caCertificate != caCertificate)
            {
                Connect(controllerUrl, caCertificate);
            }
            try
            {
                return Providers(Send(HttpMethod.Get, "identity-providers"));
            }
            catch (HttpNotAcceptableException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        /// <summary>
        /// Finds listed and hidden providers; null when the controller knows no such name.
        /// </summary>
        public IdentityProvider GetIdentityProviderByName(string name)
        {
            // The name is escaped for the query, e.g. my idp becomes my%20idp; only the first
            // match is returned.
            return Providers(Send(HttpMethod.Get, "identity-providers?name=" + Uri.EscapeDataString(name))).FirstOrDefault();
        }

        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            try
            {
                return IdentityProvider.FromContract(Parse<IdentityProviderContract>(Send(HttpMethod.Get, "identity-providers/" + id)));
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            var request = AuthenticationRequest(provider, deviceInfo);
            request.OnBoardingCookie = onBoardingCookie;
            // The previous token travels in the body, not as a bearer header; this request has no
            // Authorization header.
            request.PreviousClaimsToken = claimsToken?.Token;
            return Authenticate("authentication", request, _connectionTimeout);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            // There is no body; the current token is the bearer, and the answer's claimsToken
            // field becomes the returned token.
            return NewClaimsToken(Send(HttpMethod.Post, "authentication/refresh", null, claimsToken));
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            // When the untrusted token is null, RequestSettings drops the field and the body is an
            // empty JSON object.
            var contract = Parse<AuthorizationContract>(Send(HttpMethod.Post, "authorization", new { untrustedClaimsToken = untrustedClaimsToken?.Token }, claimsToken));
            // Missing lists become empty ones so callers can iterate them without null checks.
            return new AuthorizationData
            {
                Tokens = (contract.EntitlementTokens ?? new List<string>()).Select(token => new EntitlementToken(token)).ToList(),
                UiInfos = contract.UiInfos ?? new List<LiveEntitlementsInfo>(),
                RingfenceRules = contract.RingfenceRules ?? new List<RingfenceRuleContract>(),
                MessageOfTheDay = contract.MessageOfTheDay,
                ClientUpdateUrl = contract.ClientUpdateUrl,
                TamperProofing = contract.TamperProofing
            };
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            return Parse<List<DeviceScriptFileContract>>(Send(HttpMethod.Post, "device-scripts", new { names = scriptsToDownload }, claimsToken));
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            return ToSeed(Parse<OtpSeedContract>(Send(HttpMethod.Post, "otp/seed", new { providerId, password }, claimsToken)));
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            // Before on-boarding there is no claims token, so the provider and device are
            // identified through the same request body the authentication calls use.
            return ToSeed(Parse<OtpSeedContract>(Send(HttpMethod.Post, "on-boarding/otp/seed", AuthenticationRequest(provider, deviceInfo))));
        }

        /// <summary>
        /// timeout is how long the controller may wait for the second factor (push); the request
        /// waits that long plus the connection time-out.
        /// </summary>
        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string state, int timeout)
        {
            var request = AuthenticationRequest(provider, deviceInfo);
            request.Otp = otp;
            request.State = state;
            request.Timeout = timeout;
            // Example: a 30 s connection time-out and a timeout of 60 give the request up to 90 s.
            return Authenticate("on-boarding/otp", request, _connectionTimeout + timeout);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            // Without remedy properties, providerId and claimSuffix are null and RequestSettings
            // leaves them out of the body.
            var body = new
            {
                providerId = info.RemedyProperties?.ProviderId,
                claimSuffix = info.RemedyProperties?.ClaimSuffix,
                otp = info.Otp,
                state = info.State,
                timeout = info.Timeout,
                push = info.Push,
                fido2 = info.FIDO2
            };
            return NewClaimsToken(Send(HttpMethod.Post, "otp", body, claimsToken, _connectionTimeout + info.Timeout));
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            // Unset members among password, signedData and samlResponse are dropped, so only what
            // the caller filled in reaches the JSON.
            var body = new
            {
                providerId = info.RemedyProperties?.ProviderId,
                claimSuffix = info.RemedyProperties?.ClaimSuffix,
                password = info.Password,
                signedData = info.SignedData,
                samlResponse = info.SamlResponse
            };
            return NewClaimsToken(Send(HttpMethod.Post, "enter-password", body, claimsToken));
        }

        /// <summary>
        /// Fetched without checking the server certificate: there is no trust anchor yet.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // A throw-away client with no trust anchor; it shares the cookies but leaves _client
            // alone.
            using var client = CreateClient(null);
            // It uses the URL passed in rather than _url, so it works before any Connect; the
            // result is null when the answer has no certificate field.
            return (string)Parse<JObject>(Send(client, controllerUrl.Url, HttpMethod.Get, "certificate/ca", null, null, _connectionTimeout))?["certificate"];
        }

        /// <summary>
        /// HttpNotFoundException when the controller has no next CA.
        /// </summary>
        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            return (string)Parse<JObject>(Send(HttpMethod.Get, "certificate/ca/next", null, claimsToken))?["certificate"];
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            return (string)Parse<JObject>(Send(HttpMethod.Post, "certificate/vpn", new { publicKey }, claimsToken))?["certificate"];
        }

        private void Connect(ControllerUrl controllerUrl, string caCertificate)
        {
            _client?.Dispose();
            _url = controllerUrl.Url;
            _caCertificate = caCertificate;
            // The parsed CA is captured by the new client's validation callback as the only root
            // IsTrusted builds against.
            _client = CreateClient(X509Certificate2.CreateFromPem(caCertificate));
        }

        /// <summary>
        /// A null ca accepts any server certificate.
        /// </summary>
        private HttpClient CreateClient(X509Certificate2 ca)
        {
            // Redirects are not followed, so a 303 reaches ToHttpException and becomes
            // HttpSeeOtherException with its Location.
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                CookieContainer = _cookies,
                ConnectTimeout = TimeSpan.FromSeconds(_connectionTimeout)
            };
            // The callback closes over ca, so each client keeps the CA it was built with even
            // after a later Connect.
            handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => ca == null || IsTrusted(certificate, ca, errors);
            // HttpClient's own time-out is off; the CancellationTokenSource in Send bounds each
            // request, so deadlines can differ per call.
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        private static bool IsTrusted(X509Certificate certificate, X509Certificate2 ca, SslPolicyErrors errors)
        {
            // A host-name mismatch fails at once; other reported errors are set aside because the
            // chain is rebuilt below against ca alone.
            if (certificate == null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                return false;
            }
            using var chain = new X509Chain();
            // Only ca counts as a root, the system store is ignored, and no revocation lists or
            // responders are consulted.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate as X509Certificate2 ?? new X509Certificate2(certificate));
        }

        private string Send(HttpMethod method, string path, object body = null, ClaimsToken claimsToken = null, int timeout = 0)
        {
            var client = _client ?? throw new IOException("The controller client is not initialized.");
            return Send(client, _url, method, path, body, claimsToken, timeout > 0 ? timeout : _connectionTimeout);
        }

        private string Send(HttpClient client, Uri url, HttpMethod method, string path, object body, ClaimsToken claimsToken, int timeout)
        {
            // The path is resolved against the base URL: with base path /api/ the path status
            // becomes /api/status, but without the trailing slash it becomes /status.
            using var request = new HttpRequestMessage(method, new Uri(url, path));
            // ApiVersion is read per request, so a newly negotiated version applies at once.
            request.Headers.TryAddWithoutValidation("Accept", $"application/json; version={ApiVersion}");
            if (claimsToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", claimsToken.Token);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, RequestSettings), Encoding.UTF8, "application/json");
            }
            // One deadline covers sending, the headers and reading the body; its
            // OperationCanceledException becomes IOException below.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            try
            {
                using var response = client.Send(request, cancel.Token);
                // The body is read before the status is checked so error answers can be mapped
                // with their message.
                using var reader = new StreamReader(response.Content.ReadAsStream(cancel.Token));
                var text = reader.ReadToEnd();
                if (response.IsSuccessStatusCode)
                {
                    return text;
                }
                // Any non-2xx answer, 3xx included since redirects are off, is thrown as the
                // mapped exception.
                throw ToHttpException(response, text, url);
            }
            catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
            {
                // A failed TLS handshake, including a false result from the validation callback,
                // arrives as HttpRequestException wrapping AuthenticationException.
                throw new CertificateInvalidException($"The certificate of '{url.Host}' could not be verified.", e);
            }
            catch (HttpRequestException e)
            {
                throw new IOException(e.Message, e);
            }
            catch (OperationCanceledException e)
            {
                throw new IOException($"The request to '{url.Host}' timed out.", e);
            }
        }

        private static HttpException ToHttpException(HttpResponseMessage response, string body, Uri url)
        {
            var code = (int)response.StatusCode;
            string message = null;
            try
            {
                // A non-JSON or empty body throws JsonException here, and a missing message field
                // gives null; both fall back to text such as HTTP 404 Not Found.
                message = (string)JObject.Parse(body)["message"];
            }
            catch (JsonException)
            {
            }
            message ??= $"HTTP {code} {response.ReasonPhrase}";
            switch (code)
            {
                case 303:
                    var location = response.Headers.Location;
                    // A relative Location is resolved against the request's base URL; a missing
                    // one gives a null target.
                    return new HttpSeeOtherException(message, body, location == null ? null : new Uri(url, location).ToString());
                case 401:
                    return new HttpUnauthorizedException(message, body);
                case 402:
                    return new HttpLicenseException(message, body);
                case 404:
                    return new HttpNotFoundException(message, body);
                case 406:
                    return new HttpNotAcceptableException(message, body);
                case 412:
                    return new HttpPreconditionFailedException(message, body);
                case 500:
                    return new HttpInternalServerError(message, body);
                default:
                    // Any other code, e.g. 403 or 503, keeps its number in the plain
                    // HttpException.
                    return new HttpException(code, message, body);
            }
        }

        private static T Parse<T>(string text)
        {
            try
            {
                // Empty text deserializes to null rather than throwing, which the callers' ?. and
                // ?? checks rely on.
                return JsonConvert.DeserializeObject<T>(text, AnswerSettings);
            }
            catch (JsonException e)
            {
                throw new IOException("The controller's answer could not be read.", e);
            }
        }

        private static ClaimsToken NewClaimsToken(string text)
        {
            return new ClaimsToken((string)Parse<JObject>(text)?["claimsToken"]);
        }

        private AuthenticationResponse Authenticate(string path, AuthenticationRequestContract request, int timeout)
        {
            // The answer is parsed to a JObject first so the claimsToken string can be read by
            // hand; ToObject leaves ClaimsToken unset, as it has no DataMember.
            var json = Parse<JObject>(Send(HttpMethod.Post, path, request, null, timeout)) ?? new JObject();
            var response = json.ToObject<AuthenticationResponse>();
            response.ClaimsToken = new ClaimsToken((string)json["claimsToken"]);
            return response;
        }

        private static AuthenticationRequestContract AuthenticationRequest(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            // DeviceId is null without device info; the provider then adds its own credentials
            // through AddAuthentication.
            var request = new AuthenticationRequestContract
            {
                ProviderId = provider.Id,
                ProviderName = provider.Name,
                ProviderType = provider.Type,
                DeviceId = deviceInfo?.DeviceId
            };
            provider.AddAuthentication(request);
            return request;
        }

        private static List<IdentityProvider> Providers(string text)
        {
            // An empty answer gives an empty list, and contracts that FromContract maps to null
            // are dropped.
            return (Parse<List<IdentityProviderContract>>(text) ?? new List<IdentityProviderContract>())
                .Select(IdentityProvider.FromContract).Where(provider => provider != null).ToList();
        }

        private static IOtpSeed ToSeed(OtpSeedContract seed)
        {
            // The type must match exactly, case included; a null seed or an unknown type gives
            // null.
            switch (seed?.Type)
            {
                case "Totp":
                    // Each case copies only the fields its type uses, e.g. State reaches only
                    // RadiusChallenge.
                    return new OtpSeed { Message = seed.Message, Secret = seed.Secret, Barcode = seed.Barcode, OtpAuthUrl = seed.OtpAuthUrl };
                case "Push":
                    return new PushOtp { Message = seed.Message, Timeout = seed.Timeout, SendPassword = seed.SendPassword };
                case "Radius":
                    return new RadiusChallenge { Message = seed.Message, State = seed.State };
                case "Fido2":
                    return new FIDO2Otp { Message = seed.Message, Timeout = seed.Timeout, Options = seed.Fido2Options, IsRegistration = seed.Fido2Registration };
                default:
                    return null;
            }
        }
    }
}
