using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    public class ActionLifeCycleLogic
    {
        public void Consume(List<IConsumable> consumables)
        {
            throw new NotImplementedException();
        }
        public void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }
    }
}
