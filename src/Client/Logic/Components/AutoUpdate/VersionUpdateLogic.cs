using System;
using System.Diagnostics;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Remedy.ProviderActions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Downloads the installer named by the controller into the settings' download directory,
    /// offers it to the user and runs it when the user confirms. The installer file is named after
    /// the last segment of the URL, so a pending update found after a restart is not downloaded
    /// again.
    /// </summary>
    public class VersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly ISettingsManager _settings;
        private readonly FileSystemDownloader _downloader;
        private readonly object _lock = new object();
        private NewClientUpdateAction _action;
        private string _url;
        private string _installerPath;

        public VersionUpdateLogic(IActionCenterProvider actionCenter, ISettingsManager settings, FileSystemDownloader downloader)
        {
            _actionCenter = actionCenter;
            _settings = settings;
            _downloader = downloader;
            _downloader.OnCompleted += HandleDownloaded;
            _downloader.OnErrored += e => Offer(NewClientUpdateState.Failed, new ErrorMessage(e.Message));
        }

        /// <summary>
        /// Called on every entitlement update that carries a URL; only a URL not seen before in this
        /// run starts anything. Returns whether a download started.
        /// </summary>
        public bool TriggerVersionUpdate(string url)
        {
            lock (_lock)
            {
                if (url == _url)
                {
                    return false;
                }

                _url = url;
                var name = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetFileName(uri.AbsolutePath) : "";
                _installerPath = Path.Combine(_settings.InstallerDownloadTemporaryPath, name == "" ? "client-update" : name);
            }

            if (_settings.HasPendingVersionUpdate && File.Exists(_installerPath))
            {
                HandleDownloaded(_installerPath);
                return false;
            }

            Log.Info($"Downloading client update from '{url}'.");
            Offer(NewClientUpdateState.Downloading);
            _downloader.Download(url, _installerPath);
            return true;
        }

        public bool HasPendingVersionUpdate()
        {
            return _settings.HasPendingVersionUpdate;
        }

        public void ConfirmVersionUpdate()
        {
            StartUpdating();
        }

        /// <summary>
        /// Runs the downloaded installer. Success is shown after the next start (CheckPostUpgrade).
        /// </summary>
        public bool StartUpdating()
        {
            var path = _installerPath;
            if (!HasPendingVersionUpdate() || path == null || !File.Exists(path))
            {
                Log.Warn("No downloaded client update to install.");
                return false;
            }

            try
            {
                Log.Info($"Starting client update '{path}'.");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false })?.Dispose();
            }
            catch (Exception e)
            {
                Log.Error($"Client update could not be started: {e.Message}");
                Offer(NewClientUpdateState.Failed, new ErrorMessage(e.Message));
                return false;
            }

            _settings.ShowUpdateSuccess = true;
            Offer(NewClientUpdateState.Installing);
            return true;
        }

        public void CheckPostUpgrade()
        {
            if (!_settings.ShowUpdateSuccess)
            {
                return;
            }

            _settings.ShowUpdateSuccess = false;
            _settings.HasPendingVersionUpdate = false;
            _actionCenter.HasPendingVersionUpdate = false;
            Offer(NewClientUpdateState.Succeeded);
        }

        private void HandleDownloaded(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }

            _settings.HasPendingVersionUpdate = true;
            _actionCenter.HasPendingVersionUpdate = true;
            Offer(NewClientUpdateState.ReadyToInstall);
        }

        /// <summary>
        /// One task shows the update's current stage; answering it only dismisses it.
        /// </summary>
        private void Offer(NewClientUpdateState state, ErrorMessage error = null)
        {
            lock (_lock)
            {
                if (_action == null)
                {
                    var action = new NewClientUpdateAction();
                    action.OnUserInput += () =>
                    {
                        _actionCenter.RemoveRequest(action);
                        lock (_lock)
                        {
                            _action = null;
                        }
                    };
                    _action = action;
                }

                _action.UpdateState = state;
                _action.UpdateLink = _url;
                _action.ErrorMessage = error;
                _actionCenter.RequestNewInput(_action);
            }
        }
    }
}
