/*
 * Contract for client settings: service mode, timeout settings, controller URL, preferred provider
 * and authentication certificate, selected provider as bytes, script and installer download paths,
 * auto-start and update flags, user approval, managed app configuration, and Wipe.
 */
using System;
using Shared.Client.Decoupler;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        bool IsService { get; set; }

        TimeoutSettings TimeoutSettings { get; }

        Uri ControllerUrl { get; set; }

        string PreferredProvider { get; }

        bool DefaultRememberMe { get; }

        byte[] SelectedProvider { get; set; }

        string PreferredAuthenticationCertificateName { get; }

        string ScriptsPath { get; }

        string InstallerDownloadTemporaryPath { get; }

        bool AutoStart { get; set; }

        bool HasPendingVersionUpdate { get; set; }

        bool ShowUpdateSuccess { get; set; }

        void Wipe();

        bool HasUserApproval { get; set; }

        string ManagedAppConfig { get; set; }
    }
}
