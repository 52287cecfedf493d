/*
 * Drives a progress panel built elsewhere. The caller assigns the WPF controls and a resource
 * dictionary of named storyboards, sets progress values and labels, and then calls Update to copy
 * them onto the controls. StepOverall turns a count of finished steps into a whole percentage,
 * StepCurrent counts steps of the current process, and Reset clears that state between runs.
 * Minimize toggles between a compact and a full layout, while Show and Hide play storyboards on
 * ProgressPanel, and Hide also makes the controls visible again and resets state. Members that
 * touch controls need those properties set first and must run on the controls' UI thread.
 */
using DorriNor.Common;
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DorriNor.Controls.ProgressBars
{
    public class ProgressWindow
    {
        public ProgressWindow()
        {
            IsMinimized = false;
        }

        #region Public Properties
        /// <summary>
        /// These controls and the dictionary are assigned by the owner and read only inside this
        /// class. The storyboard keys used below must be present in Resources, because Begin is
        /// called on the lookup result with no null check.
        /// </summary>
        public ResourceDictionary Resources { private get; set; }
        public StackPanel ProgressPanel { private get; set; }
        public ProgressBar OverallProgressBar { private get; set; }
        public Label OverallProgressLabel { private get; set; }
        public ProgressBar CurrentProcessProgressBar { private get; set; }
        public Label CurrentProcessProgressLabel { private get; set; }
        public ProgressBar LongRunningProgressBar { get; set; }
        public Image SlideIcon { get; set; }
        public double OverallProgressMaximum { get; set; }
        /// <summary>
        /// Counts overall steps taken. Only StepOverall raises it and only Reset sets it to zero,
        /// while the bar itself shows OverallProgressPrecent.
        /// </summary>
        private long OverallProgressValue { get; set; }
        public string OverallLabel { get; set; }
        private int OverallProgressPrecent { get; set; }
        public double CurrentProcessProgressBarMaximum { get; set; }
        public double CurrentProcessProgressBarValue { get; set; }
        public string CurrentProcessLabel { get; set; }
        public bool Complete { get; set; }
        public bool ShowLongRunningProcess { get; set; }
        public bool IsMinimized { get; set; }
        #endregion

        /// <summary>
        /// The overall bar is always scaled to 0-100 and shows the rounded percent, while the
        /// current bar uses the caller's maximum and value directly. When Complete is set, Hide
        /// runs and resets all state, and because that sets ShowLongRunningProcess to false, the
        /// long-running bar ends up collapsed.
        /// </summary>
        public void Update()
        {
            OverallProgressBar.Maximum = 100;
            OverallProgressBar.Value = OverallProgressPrecent;
            CurrentProcessProgressBar.Value = CurrentProcessProgressBarValue;
            OverallProgressLabel.Content = OverallLabel;
            CurrentProcessProgressLabel.Content = CurrentProcessLabel;
            CurrentProcessProgressBar.Maximum = CurrentProcessProgressBarMaximum;

            if (Complete)
            {
                Hide();
            }
            LongRunningProgressBar.Visibility = ShowLongRunningProcess ? Visibility.Visible : Visibility.Collapsed;
        }

        public void StepOverall()
        {
            OverallProgressValue += 1;
            // Example: with OverallProgressMaximum 8, three steps give 100*3/8 = 37.5, which
            // rounds to 38. Math.Round rounds midpoints to even, so 12.5 would give 12.
            OverallProgressPrecent = (int)Math.Round(((1d * 100 * OverallProgressValue) / OverallProgressMaximum));
        }
        public void StepCurrent()
        {
            CurrentProcessProgressBarValue += 1;
        }

        public void Reset()
        {
            OverallProgressValue = 0;
            CurrentProcessProgressBarValue = 0;
            OverallLabel = string.Empty;
            CurrentProcessLabel = string.Empty;
            ShowLongRunningProcess = false;
            Complete = false;
            IsMinimized = false;
        }
        public void ResetCurrent()
        {
            CurrentProcessProgressBarValue = 0;
        }

        /// <summary>
        /// Runs when the minimize storyboard completes. It hides the labels and the long-running
        /// bar, moves the current bar to a compact slot, narrows it to a width of 100, and sets the
        /// slide icon to the left.png image in the path for the current DPI.
        /// </summary>
        private void MinimizeWindowCompled(object sender, EventArgs e)
        {
            OverallProgressLabel.Visibility = Visibility.Collapsed;
            CurrentProcessProgressLabel.Visibility = Visibility.Collapsed;
            LongRunningProgressBar.Visibility = Visibility.Collapsed;
            CurrentProcessProgressBar.Margin = new Thickness(0, 109d + 37, 39.6 + 384, 19.6);
            CurrentProcessProgressBar.Width = 378d - 278;

            // Set image
            string version = DPI.DpiAsPath(CurrentProcessProgressBar);
            string imageDirectory = "Resources/Images/common/16x16/" + version;
            SlideIcon.Source = Resource.GetImageSourceFromResource("DorriNor", imageDirectory + "left.png");
        }

        /// <summary>
        /// Toggles on IsMinimized. When minimizing, the compact layout is applied only after the
        /// storyboard completes. When restoring, the full layout and the right.png icon are applied
        /// at once, as the storyboard starts.
        /// </summary>
        public void Minimize()
        {
            if (IsMinimized == false)
            {
                Storyboard storyboardHide = Resources["StoryboardHideMinWindow"] as Storyboard;
                storyboardHide.Completed += MinimizeWindowCompled;
                storyboardHide.Begin(ProgressPanel);
                IsMinimized = true;
            }
            else
            {
                // Show Max Window
                Storyboard storyboardHide = Resources["StoryboardHideMaxWindow"] as Storyboard;
                storyboardHide.Begin(ProgressPanel);
                // Set Max Logic
                OverallProgressLabel.Visibility = Visibility.Visible;
                CurrentProcessProgressLabel.Visibility = Visibility.Visible;
                LongRunningProgressBar.Visibility = Visibility.Visible;
                CurrentProcessProgressBar.Margin = new Thickness(0, 109, 39.6, 46.6);
                CurrentProcessProgressBar.Width = 378d;
                IsMinimized = false;

                // Set Image
                string version = DPI.DpiAsPath(CurrentProcessProgressBar);
                string imageDirectory = "Resources/Images/common/16x16/" + version;
                SlideIcon.Source = Resource.GetImageSourceFromResource("DorriNor", imageDirectory + "right.png");
            }
        }

        public void Show()
        {
            Storyboard storyboardHide = Resources["StoryboardShowProgressWindow"] as Storyboard;
            storyboardHide.Begin(ProgressPanel);
        }

        public void Hide()
        {
            // IsMinimized is captured before Reset clears it, so the hide storyboard chosen
            // matches the layout the panel is in. The labels and bars are then made visible again.
            bool wasMinimized = IsMinimized;
            Reset();
            OverallProgressLabel.Visibility = Visibility.Visible;
            CurrentProcessProgressBar.Visibility = Visibility.Visible;
            CurrentProcessProgressLabel.Visibility = Visibility.Visible;
            LongRunningProgressBar.Visibility = Visibility.Visible;
            if (wasMinimized == true)
            {
                Storyboard storyboardHide = Resources["StoryboardHideProgressWindowWhenMinimized"] as Storyboard;
                storyboardHide.Begin(ProgressPanel);
            }
            else
            {
                Storyboard storyboardHide = Resources["StoryboardHideProgressWindow"] as Storyboard;
                storyboardHide.Begin(ProgressPanel);
            }
            Reset();
        }
    }

    /// <summary>
    /// Exception type with the usual four constructors, including the serialization constructor
    /// that goes with the Serializable attribute.
    /// </summary>
    [Serializable]
    internal class ProgressDialogCancellationExcpetion : Exception
    {
        public ProgressDialogCancellationExcpetion()
        {
        }

        public ProgressDialogCancellationExcpetion(string message) : base(message)
        {
        }

        public ProgressDialogCancellationExcpetion(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ProgressDialogCancellationExcpetion(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
