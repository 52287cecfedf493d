/*
 * Tells the user that the server runs an older version than this client. The message is formatted
 * with the application title and the server name, and a stop icon matched to the current DPI is
 * shown.
 */
using System.Diagnostics.CodeAnalysis;

namespace DorriNor.MessageWindows
{
    public partial class UpdateServerWindow
    {
        [SuppressMessage("ReSharper", "LocalisableElement")]
        public UpdateServerWindow()
        {
            InitializeComponent();

            MessageBodyText.Text = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("ServerLowerVersionThanClientMessage"),
                ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                Application.Context.Instance.ProgramInfo.ServerName);
            // This runs after InitializeComponent, because DpiAware writes to the InformationIcon
            // that it creates.
            DpiAware();
        }

        #region Dpi

        private void DpiAware()
        {
            string dpiValue = Common.DPI.DpiAsPath(this);
            string startPath = "Resources/Images/common/32x32/" + dpiValue;
            InformationIcon.Source = Common.Resource.GetImageSourceFromResource("DorriNor", startPath + "stop.png");
        }

        #endregion Dpi
    }
}
