/*
 * Maps the display scaling of a WPF visual to one of three DPI buckets and turns that bucket into
 * an image folder name. GetDPI reads the device transform from the visual's presentation source,
 * and DpiAsPath builds on it.
 */
using System.Windows;
using System.Windows.Controls.Ribbon;
using System.Windows.Media;
using System.Windows.Interop;

namespace DorriNor.Common
{
    /// <summary>
    /// Useful DPI functions
    /// </summary>
    public class DPI
    {
        /// <summary>
        /// Possible DPI types support by app
        /// </summary>
        public enum eDPI
        {
            dpi_96,
            dpi_120,
            dpi_150
        };

        /// <summary>
        /// Struct for matching a button to the image as filename
        /// </summary>
        public struct RibbonButtonImage
        {
            public RibbonButton Button { get; set; }
            public string FileName { get; set; }
        }

        /// <summary>
        /// Returns the current scaling DPI
        /// </summary>
        public static eDPI GetDPI(Visual visual)
        {
            // Both factors are 32, so the scale is read as 32ths. For example, a 1.25 transform
            // gives 40 and a 1.5 transform gives 48.
            double dpiDefault96 = 32;
            double dpiDefault120 = 32;

            PresentationSource source = PresentationSource.FromVisual(visual);
            Matrix transformMatrix;
            if (source != null)
            {
                transformMatrix = source.CompositionTarget.TransformToDevice;
            }
            else
            {
                // A visual that is not yet connected to a window has no presentation source. In
                // that case a temporary HwndSource supplies the device transform, and the using
                // block disposes of it.
                using (var hwndSource = new HwndSource(new HwndSourceParameters()))
                {
                    transformMatrix = hwndSource.CompositionTarget.TransformToDevice;
                }
            }
            // The cast truncates. A scale of 1.0 gives 32, and 1.25 gives 40.
            int dpiWidthFactor = (int)(transformMatrix.M11 * dpiDefault96);
            int dpiHeightFactor = (int)(transformMatrix.M22 * dpiDefault120);

            if (dpiWidthFactor == 32 && dpiHeightFactor == 32)
            {
                return eDPI.dpi_96;
            }

            if (dpiWidthFactor == 40 && dpiHeightFactor == 40)
            {
               return eDPI.dpi_120;
            }

            // Every other scale lands here, not only 1.5. Both 1.75 and 1.1 fall into this bucket.
            return eDPI.dpi_150;
        }

        /// <summary>
        /// Returns the folder name based on the DPI in use
        /// </summary>
        public static string DpiAsPath(Visual visual)
        {
            var dpi = GetDPI(visual) ;
            var path = string.Empty;

            // Every enum value has a case, so the empty default path is only returned if new enum
            // members are added without a case.
            switch (dpi)
            {
                case DPI.eDPI.dpi_96:
                    path = "96_dpi/";
                    break;
                case DPI.eDPI.dpi_120:
                    path = "120_dpi/";
                    break;
                case DPI.eDPI.dpi_150:
                    path = "150_dpi/";
                    break;
            }
           
            return path;
        }
    }
}
