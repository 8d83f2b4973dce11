using System;
using Shared.Client.Logic.Components.Login;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogicFactory
    {
        public ControllerLogic Create(LoginData loginData)
        {
            throw new NotImplementedException();
        }
    }
}
