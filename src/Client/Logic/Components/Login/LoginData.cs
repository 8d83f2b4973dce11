using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// What the wizard's steps hand on to each other and to the signed-in logic.
    /// </summary>
    public class LoginData
    {
        public LoginData(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        public DeviceInfo DeviceInfo { get; }
        public ControllerUrl ControllerUrl { get; set; }
        public IdentityProvider IdentityProvider { get; set; }
        /// <summary>
        /// The provider named by a URL config; used once by the provider step.
        /// </summary>
        public string IdentityProviderName { get; set; }
        /// <summary>
        /// A controller CA the trust step asks about.
        /// </summary>
        public string NewCertificate { get; set; }
        public bool SwitchingController { get; set; }
        public List<IConsumable> Consumables { get; set; }
        /// <summary>
        /// What the controller said when it asked for a second factor to on-board the device.
        /// </summary>
        public string OnBoardingOtpMessage { get; set; }

        /// <summary>
        /// Forgets everything but the device.
        /// </summary>
        public void Clear()
        {
            ControllerUrl = null;
            IdentityProvider = null;
            IdentityProviderName = null;
            NewCertificate = null;
            SwitchingController = false;
            Consumables = null;
            OnBoardingOtpMessage = null;
        }

        public void FromUrlConfig(UrlConfig urlConfig)
        {
            IdentityProviderName = urlConfig.IdentityProviderName;
        }
    }
}
