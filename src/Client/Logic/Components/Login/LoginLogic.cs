using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogic
    {
        public bool Process(ErrorMessage errorMessage)
        {
            throw new NotImplementedException();
        }
        public void RestartFromControllerUrl(string url)
        {
            throw new NotImplementedException();
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
