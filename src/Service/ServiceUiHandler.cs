using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Service
{
    public class ServiceUiHandler
    {
        public ServiceUiHandler(ActionCenter actionCenter, IConfiguratorManager configuratorManager)
        {
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
