/*
 * Extends IAction for login steps with navigation flags, the identity provider name and controller
 * URL, and SubmitWithLinks for submitting with a chosen link. Two more calls each take an
 * IConfiguratorManager.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public interface ILoginAction : IAction
    {
        bool GotoProvider { get; set; }
        bool GotoControllerUrl { get; set; }
        bool GotoAuthentication { get; set; }
        string IdentityProviderName { get; set; }
        Uri ControllerUrl { get; set; }
        bool Authenticating { get; set; }
        bool WizardEnabled { get; set; }
        void SubmitWithLinks(bool gotoControllerUrl, bool gotoProvider = false);
        void PlapResponse(IConfiguratorManager configurationManager);
        void ServiceResponse(IConfiguratorManager configurationManager);
    }
}
