/*
 * Serves the SAML callback on the local REST server. PathToType picks the contract type to parse,
 * and Execute checks the method name and contract before calling post_saml. That method
 * URL-decodes the token, raises OnSamlTokenReceived and answers with an HTML page built from an
 * embedded template filled with localized texts. With no subscriber, the token is logged as
 * unexpected and null is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Shared.Client.Resources;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;

namespace Shared.Client.Service
{
    public class SamlService : IRestServerService
    {
        public event SamlTokenReceived OnSamlTokenReceived;
        
        private const string SamlHtmlResponseSuccessStringTag = "[SUCCESS]";
        private const string SamlHtmlResponseCloseWindowStringTag = "[CLOSEWINDOW]";
        private const string SamlHtmlResponseCloseStringTag = "[CLOSE]";
        private const string SamlHtmlResponseTitleTag = "[TITLE]";
        
        public Type PathToType(HttpUri path)
        {
            // Both "/saml" and "/saml/" map to the token contract; any other path yields null.
            switch (path.Uri)
            {
                case "/saml/":
                case "/saml":
                    return typeof(SamlTokenContract);
                default:
                    return null;
            }
        }

        public object Execute(string methodName, object contract, HttpHeaderDictionary headers)
        {
            // Only the "post_saml" method is served; any other name, or a contract of another
            // type, throws.
            if(methodName != "post_saml") throw new MissingMethodException(methodName);
            if(!(contract is SamlTokenContract token)) throw new ArgumentException("not a SAML contract");
            return post_saml(token);
        }

        private HttpResponse post_saml(SamlTokenContract contract)
        {
            if (OnSamlTokenReceived != null)
            {
                // Decoded in place, so subscribers see the decoded value on the same contract
                // object.
                contract.SAMLResponse = WebUtility.UrlDecode(contract.SAMLResponse);

                OnSamlTokenReceived(contract);
                var headers = new HttpHeaderDictionary();
                headers.Add("Content-Type", "text/html; charset=UTF-8");
                return new HttpResponse(headers, new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
            }
            else
            {
                Log.Warn("Received a SAML token unexpectedly.");
                return null;
            }
        }

        private static string TranslatedHtmlResponse()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Picks the first embedded resource whose name contains "html_saml_close".
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.Contains("html_saml_close"));
 
            using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(resourceStream))
            {
                string htmlResponse = reader.ReadToEnd();
                // Each placeholder tag in the template is replaced with its localized text, every
                // occurrence included.
                htmlResponse = htmlResponse.Replace(SamlHtmlResponseTitleTag, DisplayMessages.SamlHttpResponseTitle);
                htmlResponse = htmlResponse.Replace(SamlHtmlResponseSuccessStringTag,DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated);
                htmlResponse = htmlResponse.Replace(SamlHtmlResponseCloseWindowStringTag,DisplayMessages.SamlHttpResponseCloseWindow);
                htmlResponse = htmlResponse.Replace(SamlHtmlResponseCloseStringTag,DisplayMessages.SamlHttpResponseClose);
                return htmlResponse;
            }    
        }
    }
}
