using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginData
    {
        public LoginData(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }
        public DeviceInfo DeviceInfo { get; set; }
        public ControllerUrl ControllerUrl { get; set; }
        public IdentityProvider IdentityProvider { get; set; }
        public string IdentityProviderName { get; set; }
        public string NewCertificate { get; set; }
        public bool SwitchingController { get; set; }
        public List<IConsumable> Consumables { get; set; }
        public void Clear()
        {
            throw new NotImplementedException();
        }
        public void FromUrlConfig(UrlConfig urlConfig)
        {
            throw new NotImplementedException();
        }
    }
}
