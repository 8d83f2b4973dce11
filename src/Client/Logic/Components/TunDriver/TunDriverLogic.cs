using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverLogic
    {
        public LogicStatus Status { get; set; }
        public LiveTunServiceContract TunSettings { get; set; }
        public event System.Action<LiveTunServiceContract> OnTunDriverSettingsChanged;
        public void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }
        public void ReinitializeConnections()
        {
            throw new NotImplementedException();
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
