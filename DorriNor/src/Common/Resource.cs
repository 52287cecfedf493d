using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriNor.Common
{
    /// <summary>
    /// Image Resources Helper funcitons
    /// </summary>
    public static class Resource
    {
        /// <summary>
        /// Gets the image source based on a resource image
        /// </summary>
        internal static ImageSource GetImageSourceFromResource(string psAssemblyName, string psResourceName)
        {
            return (BitmapFrame.Create(new Uri(@"pack://application:,,,/" + psAssemblyName + ";component/" + psResourceName, UriKind.RelativeOrAbsolute)));
        } 
    }
}
