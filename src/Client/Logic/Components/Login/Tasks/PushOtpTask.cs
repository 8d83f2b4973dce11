namespace Shared.Client.Logic.Components.Login.Tasks
{
    public class PushOtpTask
    {
        public bool Canceled { get; set; }
    }
}
