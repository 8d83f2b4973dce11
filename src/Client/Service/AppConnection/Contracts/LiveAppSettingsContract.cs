/*
 * Settings flags sent to the UI; LiveLogic fills AutoStart from the consumer's settings and
 * LimitedUi from its limited-RPC flag.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveAppSettingsContract
    {
        [DataMember(Name = "autoStart")]
        public bool AutoStart;
        [DataMember(Name = "limitedUi")]
        public bool LimitedUi;

        public override string ToString()
        {
            return $"AutoStart: {AutoStart}, LimitedUi: {LimitedUi}";
        }
    }
}
