/*
 * Turns a progress value into a sweep angle in degrees, scaled by the bar's range. Converting back
 * is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorriNor
{
    public class ProgressToAngleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double value = (double)values[0];
            ProgressBar progressbar = values[1] as ProgressBar;

            // For example, a value of 50 on a 0–100 bar gives 359.999 × 0.5, about 180 degrees,
            // and 100 gives 359.999.
            return 359.999 * (value / (progressbar.Maximum
            - progressbar.Minimum));
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
    object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
