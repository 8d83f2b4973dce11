using System;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogicFactory
    {
        public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, string mimeUrl)
        {
            throw new NotImplementedException();
        }
    }
}
