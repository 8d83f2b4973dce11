using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    public class ActionLifeCycleLogic : IRemedyConsumer
    {
        public void Consume(List<IConsumable> consumables)
        {
            throw new NotImplementedException();
        }
        public void ConsumeRemedy(string siteName, string gatewayName, IControlChannelAction remedy)
        {
            throw new NotImplementedException();
        }
        public void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }
    }
}
