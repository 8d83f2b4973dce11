/*
 * Builds the "distinguishedName@host" key under which a client certificate is kept in secure
 * storage and checks whether a certificate is stored under it.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller {
    public static class ControllerCertificate {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName) {
            return distinguishedName + "@" + controllerUrl.Url.Host;
        }

        public static bool ClientCertificateExists(ControllerUrl controllerUrl, ISecureStorage secureStorage,
            string distinguishedName) {
            var key = CreateCertificateStorageName(controllerUrl, distinguishedName);
            // A non-null fetch result counts as present; the certificate itself is not inspected.
            return secureStorage.FetchClientCertificate(key) != null;
        }
    }
}
