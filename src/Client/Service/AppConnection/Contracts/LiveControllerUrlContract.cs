/*
 * Login step for entering the controller URL, with flags for whether a URL was saved or should be
 * cleared, and an error message for the entry.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveControllerUrlContract : LiveLoginContract
    {
        public override string Type => "controllerUrl";
        [DataMember(Name = "savedUrl")]
        public bool SavedUrl { get; set; }
        [DataMember(Name = "controllerUrlErrorMessage")]
        public string ControllerUrlErrorMessage { get; set; }
        [DataMember(Name = "clearControllerUrl")]
        public bool ClearControllerUrl { get; set; }
    }
}
