using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Windows;

namespace DorriNor.Controls.ProgressBars
{
    /// <summary>
    /// How a progress dialog looks: whether it shows a second line of text and a cancel button,
    /// and whether its bar runs freely or counts up to Maximum.
    /// </summary>
    public class ProgressDialogSettings
    {
        /// <summary>
        /// Main text only, with a freely running bar.
        /// </summary>
        public static ProgressDialogSettings WithLabelOnly = new ProgressDialogSettings(false, false, true, 0);

        /// <summary>
        /// Main text and a second line that Report changes, with a freely running bar.
        /// </summary>
        public static ProgressDialogSettings WithSubLabel = new ProgressDialogSettings(true, false, true, 0);

        public bool ShowSubLabel { get; set; }
        public bool ShowCancelButton { get; set; }
        public bool ShowProgressBarIndeterminate { get; set; }
        public int Maximum { get; set; }

        public ProgressDialogSettings(bool showSubLabel, bool showCancelButton, bool showProgressBarIndeterminate, int maximum)
        {
            ShowSubLabel = showSubLabel;
            ShowCancelButton = showCancelButton;
            ShowProgressBarIndeterminate = showProgressBarIndeterminate;
            Maximum = maximum;
        }
    }

    /// <summary>
    /// A modal dialog that runs a piece of work on a worker thread while it is shown. Execute
    /// returns only when the work has finished, so values the work sets can be read right after
    /// it. While the work runs, Current is the open dialog and the work reports through it; when
    /// no dialog is open Current is null.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public static ProgressDialog Current { get; private set; }

        private readonly ProgressDialogSettings _settings;
        private readonly Action _work;
        private BackgroundWorker _worker;
        private Exception _error;
        private volatile bool _cancelRequested;

        private ProgressDialog(string text, Action work, ProgressDialogSettings settings)
        {
            InitializeComponent();

            _settings = settings ?? ProgressDialogSettings.WithLabelOnly;
            _work = work;

            Title = ResourceStringManager.Instance.ResourceManager.GetString("Title");
            TextLabel.Text = text;
            SubTextLabel.Visibility = _settings.ShowSubLabel ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Visibility = _settings.ShowCancelButton ? Visibility.Visible : Visibility.Collapsed;
            ProgressBar.IsIndeterminate = _settings.ShowProgressBarIndeterminate;
            ProgressBar.Maximum = _settings.Maximum > 0 ? _settings.Maximum : 100;

            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Shows the dialog over owner (null for none) and runs work. An exception thrown by the
        /// work is thrown again here, on the caller's thread; a cancelled run just returns.
        /// </summary>
        public static void Execute(Window owner, string text, Action work, ProgressDialogSettings settings = null)
        {
            ProgressDialog dialog = new ProgressDialog(text, work, settings);

            // Only a window that is on screen can own another.
            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            ProgressDialog previous = Current;
            Current = dialog;
            try
            {
                dialog.ShowDialog();
            }
            finally
            {
                Current = previous;
            }

            if (dialog._error != null && !(dialog._error is ProgressDialogCancellationExcpetion))
            {
                ExceptionDispatchInfo.Capture(dialog._error).Throw();
            }
        }

        /// <summary>
        /// Shows message on the second line.
        /// </summary>
        public void Report(string message)
        {
            Dispatcher.BeginInvoke(new Action(() => SubTextLabel.Text = message));
        }

        /// <summary>
        /// Moves the bar to value and shows the formatted message on the second line.
        /// </summary>
        public void Report(int value, string format, params object[] args)
        {
            string message = args.Length > 0 ? string.Format(format, args) : format;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SubTextLabel.Text = message;
                ProgressBar.Value = value;
            }));
        }

        /// <summary>
        /// As Report, but first ends the work when the user has pressed Cancel: the exception it
        /// throws unwinds the work and Execute returns quietly.
        /// </summary>
        public void ReportWithCancellationCheck(int value, string format, params object[] args)
        {
            if (_cancelRequested)
            {
                throw new ProgressDialogCancellationExcpetion();
            }

            Report(value, format, args);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _worker = new BackgroundWorker();
            _worker.DoWork += (s, args) => _work();
            _worker.RunWorkerCompleted += (s, args) =>
            {
                _error = args.Error;
                _worker = null;
                Close();
            };
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// The dialog stays open until the work has ended.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_worker != null)
            {
                e.Cancel = true;
                _cancelRequested = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _cancelRequested = true;
            CancelButton.IsEnabled = false;
        }
    }
}
