using System;
using Shared.Client.App.Configuration;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic
{
    public class LogicFactory
    {
        public LogicFactory(AppConfiguration appConfiguration, ITextCommunicationFactory tunCommunicationFactory)
        {
        }
        public BusinessLogic CreateBusinessLogic(bool waitForReady)
        {
            throw new NotImplementedException();
        }
    }
}
