using System;
using Shared.Client.Logic.Components.Login;

namespace Shared.Client.Logic.Components.Remedy
{
    public class RemedyLogicFactory
    {
        public ActionLifeCycleLogic Create(LoginData loginData)
        {
            throw new NotImplementedException();
        }
    }
}
