using System;
using System.Windows.Controls;

namespace DorriNor.Common
{
    /// <summary>
    /// String utility classes
    /// </summary>
    public class StringUtils
    {
        /// <summary>
        /// Converts a string to a text format - non Xaml
        /// will basically display a string within a textblock and bold any text within
        /// <b> tags and </b> closes
        /// </summary>
        /// <param name="input">in string</param>
        public static void FormatAndAddStringToControl(ref TextBlock textBlock, string input)
        {
            // Splitting on both tags makes pieces alternate plain and bold, starting with plain;
            // text before the first tag lands in piece 0, which may be empty.
            string[] words = input.Split(new string[] { "<b>", "</b>" }, StringSplitOptions.None);

            bool bold = false;
            // Setting Text clears existing inlines so repeated calls do not append to earlier
            // text.
            textBlock.Text = string.Empty;

            foreach (string s in words)
            {
                if (bold)
                {
                    textBlock.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(s)));
                }
                else
                {
                    textBlock.Inlines.Add(new System.Windows.Documents.Run(s));
                }

                // Bold only toggles per piece, so an unpaired or nested tag shifts the bold parity
                // of all following text.
                bold = !bold;
            }
        }
    }
}
