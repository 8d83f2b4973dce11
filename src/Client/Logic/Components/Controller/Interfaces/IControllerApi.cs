/*
 * Interface with no members, so implementing it requires nothing.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public interface IControllerApi
    {
    }
}
