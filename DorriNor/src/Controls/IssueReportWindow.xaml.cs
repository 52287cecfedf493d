/*
 * Shows a caller-supplied list of issue strings under a title and an optional subheader, and the
 * Close button dismisses the window.
 */
using System.Collections.Generic;
using System.Windows;

namespace DorriNor.Controls
{
    public partial class IssueReportWindow
    {
        private List<string> Issues { get; set; }

        public IssueReportWindow(List<string> issues, string title, string header = "")
        {
            InitializeComponent();
            Issues = issues;
            TitleLabel.Text = title;
            // The caller's list is bound as given, and a plain List raises no change
            // notifications, so items added after construction will not show.
            IssueList.ItemsSource = Issues;
            SubHeader.Text = header;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
