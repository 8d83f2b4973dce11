/*
 * Maps each setting to a field of one JsonFile holding settings.json. Getters read the in-memory
 * copy, and setters rewrite the whole file under the JsonFile lock. Unlike secure storage, the
 * file is not created private. IsService and the two folder paths are not stored: IsService lives
 * only in memory for this instance, and the paths are derived from the data folder on each read.
 */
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
        /// <summary>
        /// The field initialisers are the defaults used when the file, or a field in it, is
        /// missing, so DefaultRememberMe starts true.
        /// </summary>
        public class Values
        {
            public TimeoutSettings TimeoutSettings = new TimeoutSettings();
            public Uri ControllerUrl;
            public string PreferredProvider;
            public bool DefaultRememberMe = true;
            /// <summary>
            /// Json.NET writes a byte array as a base64 string.
            /// </summary>
            public byte[] SelectedProvider;
            public string PreferredAuthenticationCertificateName;
            public bool AutoStart;
            public bool HasPendingVersionUpdate;
            public bool ShowUpdateSuccess;
            public bool HasUserApproval;
            public string ManagedAppConfig;
        }

        private readonly JsonFile<Values> _file;
        private readonly string _dataFolder;

        public FileSettingsManager(string dataFolder)
        {
            _dataFolder = dataFolder;
            _file = new JsonFile<Values>(Path.Combine(dataFolder, "settings.json"));
        }

        /// <summary>
        /// This is not kept in the file, so it starts false for each new instance; Program sets it
        /// from the start mode.
        /// </summary>
        public bool IsService { get; set; }

        /// <summary>
        /// Returns the object held in memory, not a copy; a change made to it reaches the file only
        /// when a later Update saves.
        /// </summary>
        public TimeoutSettings TimeoutSettings => _file.Read(v => v.TimeoutSettings);

        public Uri ControllerUrl
        {
            get => _file.Read(v => v.ControllerUrl);
            set => _file.Update(v => v.ControllerUrl = value);
        }

        public string PreferredProvider => _file.Read(v => v.PreferredProvider);

        public bool DefaultRememberMe => _file.Read(v => v.DefaultRememberMe);

        public byte[] SelectedProvider
        {
            get => _file.Read(v => v.SelectedProvider);
            set => _file.Update(v => v.SelectedProvider = value);
        }

        public string PreferredAuthenticationCertificateName => _file.Read(v => v.PreferredAuthenticationCertificateName);

        /// <summary>
        /// These folders are only named here, not created.
        /// </summary>
        public string ScriptsPath => Path.Combine(_dataFolder, "scripts");

        public string InstallerDownloadTemporaryPath => Path.Combine(_dataFolder, "installer");

        public bool AutoStart
        {
            get => _file.Read(v => v.AutoStart);
            set => _file.Update(v => v.AutoStart = value);
        }

        public bool HasPendingVersionUpdate
        {
            get => _file.Read(v => v.HasPendingVersionUpdate);
            set => _file.Update(v => v.HasPendingVersionUpdate = value);
        }

        public bool ShowUpdateSuccess
        {
            get => _file.Read(v => v.ShowUpdateSuccess);
            set => _file.Update(v => v.ShowUpdateSuccess = value);
        }

        public bool HasUserApproval
        {
            get => _file.Read(v => v.HasUserApproval);
            set => _file.Update(v => v.HasUserApproval = value);
        }

        public string ManagedAppConfig
        {
            get => _file.Read(v => v.ManagedAppConfig);
            set => _file.Update(v => v.ManagedAppConfig = value);
        }

        /// <summary>
        /// Every setting back to its default, the file removed.
        /// </summary>
        public void Wipe()
        {
            _file.Wipe();
        }
    }
}
