/*
 * Holds a global and a local error and picks which one to show. The fallback side is returned even
 * when it is null or empty.
 */
namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiError
    {
        public ErrorMessage GlobalError { get; set; }
        public ErrorMessage LocalError { get; set; }
        public string ExtraMessage { get; set; }

        public ErrorMessage IfLocalOtherwiseGlobalError() =>
            ErrorMessage.HasError(LocalError) ? LocalError : GlobalError;

        public ErrorMessage IfGlobalOtherwiseLocalError() =>
            ErrorMessage.HasError(GlobalError) ? GlobalError : LocalError;
    }

}
