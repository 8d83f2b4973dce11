namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Steps of the sign-in wizard, in the order they are walked. NeedsProcessing is not a step:
    /// a handler reports it when user input waits to be processed on the logic thread.
    /// </summary>
    public enum LoginState
    {
        ControllerUrl,
        TrustCertificate,
        IdentityProvider,
        SelectedProvider,
        OnBoardingOtp,
        LoggedIn,
        NeedsProcessing
    }
}
