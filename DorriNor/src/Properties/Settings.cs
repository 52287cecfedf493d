using System.Configuration;

namespace DorriNor.Properties
{
    /// <summary>
    /// The client's user settings, saved when the application exits; no named setting is read
    /// yet.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }
    }
}
