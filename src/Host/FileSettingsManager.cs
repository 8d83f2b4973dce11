using System;
using System.IO;
using Shared.Client;
using Shared.Client.App.Interfaces;

namespace Shared.Host
{
    /// <summary>
    /// Settings kept in settings.json of the data folder. A setting changes the file at once.
    /// </summary>
    public class FileSettingsManager : ISettingsManager
    {
        public class Values
        {
            public TimeoutSettings TimeoutSettings = new TimeoutSettings();
            public Uri ControllerUrl;
            public string PreferredProvider;
            public bool DefaultRememberMe = true;
            public byte[] SelectedProvider;
            public string PreferredAuthenticationCertificateName;
            public bool AutoStart;
            public bool HasPendingVersionUpdate;
            public bool ShowUpdateSuccess;
            public bool HasUserApproval;
            public string ManagedAppConfig;
        }

        private readonly object _lock = new object();
        private readonly JsonFile<Values> _file;
        private readonly string _dataFolder;

        public FileSettingsManager(string dataFolder)
        {
            _dataFolder = dataFolder;
            _file = new JsonFile<Values>(Path.Combine(dataFolder, "settings.json"));
        }

        private T Get<T>(Func<Values, T> get)
        {
            lock (_lock)
            {
                return get(_file.Value);
            }
        }

        private void Set(Action<Values> set)
        {
            lock (_lock)
            {
                set(_file.Value);
                _file.Save();
            }
        }

        public bool IsService { get; set; }

        public TimeoutSettings TimeoutSettings => Get(v => v.TimeoutSettings);

        public Uri ControllerUrl
        {
            get => Get(v => v.ControllerUrl);
            set => Set(v => v.ControllerUrl = value);
        }

        public string PreferredProvider => Get(v => v.PreferredProvider);

        public bool DefaultRememberMe => Get(v => v.DefaultRememberMe);

        public byte[] SelectedProvider
        {
            get => Get(v => v.SelectedProvider);
            set => Set(v => v.SelectedProvider = value);
        }

        public string PreferredAuthenticationCertificateName => Get(v => v.PreferredAuthenticationCertificateName);

        public string ScriptsPath => Path.Combine(_dataFolder, "scripts");

        public string InstallerDownloadTemporaryPath => Path.Combine(_dataFolder, "installer");

        public bool AutoStart
        {
            get => Get(v => v.AutoStart);
            set => Set(v => v.AutoStart = value);
        }

        public bool HasPendingVersionUpdate
        {
            get => Get(v => v.HasPendingVersionUpdate);
            set => Set(v => v.HasPendingVersionUpdate = value);
        }

        public bool ShowUpdateSuccess
        {
            get => Get(v => v.ShowUpdateSuccess);
            set => Set(v => v.ShowUpdateSuccess = value);
        }

        public bool HasUserApproval
        {
            get => Get(v => v.HasUserApproval);
            set => Set(v => v.HasUserApproval = value);
        }

        public string ManagedAppConfig
        {
            get => Get(v => v.ManagedAppConfig);
            set => Set(v => v.ManagedAppConfig = value);
        }

        /// <summary>
        /// Every setting back to its default, the file removed.
        /// </summary>
        public void Wipe()
        {
            lock (_lock)
            {
                _file.Wipe();
            }
        }
    }
}
