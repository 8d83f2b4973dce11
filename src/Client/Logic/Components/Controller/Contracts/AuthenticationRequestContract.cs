/*
 * One request body shared by the sign-in and on-boarding calls, each property bound to the JSON
 * member named in its DataMember attribute; a caller fills only the members its call and provider
 * need.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Body of /authentication and the on-boarding calls. The identity provider fills its own
    /// part (username/password, samlResponse or signedData); Otp, State and Timeout are only
    /// sent to /on-boarding/otp.
    /// </summary>
    [DataContract]
    public class AuthenticationRequestContract
    {
        /// <summary>
        /// A Guid is a value type, so an unset provider id is Guid.Empty rather than null.
        /// </summary>
        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }
        [DataMember(Name = "providerName")]
        public string ProviderName { get; set; }
        [DataMember(Name = "providerType")]
        public string ProviderType { get; set; }
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }
        [DataMember(Name = "username")]
        public string Username { get; set; }
        [DataMember(Name = "password")]
        public string Password { get; set; }
        [DataMember(Name = "samlResponse")]
        public string SamlResponse { get; set; }
        [DataMember(Name = "signedData")]
        public SignedData SignedData { get; set; }
        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }
        [DataMember(Name = "previousClaimsToken")]
        public string PreviousClaimsToken { get; set; }
        [DataMember(Name = "otp")]
        public string Otp { get; set; }
        [DataMember(Name = "state")]
        public string State { get; set; }
        /// <summary>
        /// Nullable, unlike the int Timeout of the OTP contracts, so a request can carry no timeout
        /// value instead of 0.
        /// </summary>
        [DataMember(Name = "timeout")]
        public int? Timeout { get; set; }
    }
}
