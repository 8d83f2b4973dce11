/*
 * Shape of a controller error body; ToHttpException reads this same message field directly from
 * the JSON.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class ControllerErrorContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
