using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    /// <summary>
    /// Prompt to sign in to the SAML provider again before the session runs out.
    /// </summary>
    [DataContract]
    public class LiveRenewSamlTokenContract : LiveRemedyActionContract
    {
        public override string Type => "renewSamlToken";
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "timeLeft")]
        public int TimeLeft { get; set; }
    }
}
