namespace Shared.Client.Tokens
{
    public class UntrustedClaimsToken
    {
        /// <summary>
        /// Unsigned compact JWT ("alg":"none") whose payload holds the device claims.
        /// </summary>
        public string Token { get; set; }
    }
}
