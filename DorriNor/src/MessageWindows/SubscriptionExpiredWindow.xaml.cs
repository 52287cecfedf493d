/*
 * Tells the user that the subscription is not active, in a warning form or a blocking form chosen
 * by the constructor flag. Each form formats its own resource string with the application title
 * and the server name. The icon is picked for the current DPI. The window has no logic beyond
 * filling the text and icon at construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace DorriNor.MessageWindows
{
    public partial class SubscriptionExpiredWindow
    {
        #region Properties

        private bool WarningOnly { get; set; }

        #endregion Properties

        #region Constructor
        [SuppressMessage("ReSharper", "LocalisableElement")]
        public SubscriptionExpiredWindow(bool isWarning)
        {
            WarningOnly = isWarning;
            InitializeComponent();
            // DpiAware must run after InitializeComponent, because InformationIcon is only created
            // there.
            DpiAware();

            if (WarningOnly)
            {
                // The title fills placeholder {0} and the server name fills {1}. If the resource
                // key were missing, GetString would return null and string.Format would throw.
                var message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SubscriptionIsNotActiveWarningMessage"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    Application.Context.Instance.ProgramInfo.ServerName);
                MessageBodyText.Text = message;
            }
            else
            {
                var message = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("SubscriptionIsNotActiveMessage"),
                    ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                    Application.Context.Instance.ProgramInfo.ServerName);
                MessageBodyText.Text = message;
            }
        }
        #endregion Constructor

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
