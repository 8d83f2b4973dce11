using System.Reflection;

namespace Shared.Utility.Version
{
    /// <summary>
    /// The version this build carries: the informational version of the assembly, without build
    /// metadata.
    /// </summary>
    public class ApplicationVersion
    {
        private ApplicationVersion(string version)
        {
            Version = version;
        }

        public string Version { get; }

        public static ApplicationVersion Current()
        {
            var assembly = typeof(ApplicationVersion).Assembly;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? assembly.GetName().Version?.ToString();
            return new ApplicationVersion(version?.Split('+')[0]);
        }
    }
}
