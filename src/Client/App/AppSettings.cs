/*
 * Settings holder whose ToString renders the flag as "AutoStart: True" or "AutoStart: False".
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App
{
    public class AppSettings
    {
        public bool AutoStart { get; set; }

        public override string ToString()
        {
            return $"AutoStart: {AutoStart}";
        }
    }
}
