/*
 * Properties of a remedy action: its message, plus change, processing and success-check flags.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public interface IRemedyAction
    {
        string Message { get; set; }
        bool Changed { get; set; }
        bool Processing { get; set; }
        bool ShowSuccessfulCheck { get; set; }
    }
}
