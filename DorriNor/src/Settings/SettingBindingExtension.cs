using System.Windows.Data;
using DorriNor.Properties;

namespace DorriNor.Settings
{
    /// <summary>
    /// Extension for easily binding a setting in a .xaml file.
    /// </summary>
    public class SettingBindingExtension : Binding
    {
        /// <summary>
        /// Binds to the application's default settings two ways, so a change in the control is
        /// written back to the setting.
        /// </summary>
        public SettingBindingExtension()
        {
            Initialize();
        }

        public SettingBindingExtension(string path) : base(path)
        {
            Initialize();
        }

        private void Initialize()
        {
            this.Source = Properties.Settings.Default;
            this.Mode = BindingMode.TwoWay;
        }

    }
}
