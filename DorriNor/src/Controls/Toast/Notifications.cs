/*
 * Wraps the ToastNotifications library's Notifier to show information, error and success toasts in
 * the bottom-right corner of a window. Each constructor configures the notifier with a window
 * position provider, a lifetime supervisor that limits how long a toast stays and keeps at most
 * eight at once, and the application dispatcher. The Show methods pass the message text, and
 * options where given, to the notifier. Notifications is an observable collection of Notification
 * items with no added behavior.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Messages;
using ToastNotifications.Position;
using ToastNotifications.Lifetime;
using ToastNotifications.Lifetime.Clear;
using System.Windows;
using DorriNor.Common;

namespace DorriNor.Controls.Toast
{
    public class Notifications : ObservableCollection<Notification>
    {
        public Notifications()
            : base()
        {
        }
    }


    public class ToastManager : INotifyPropertyChanged, IDisposable
    {
        Window ParentWindow { get; set; }
        int OffsetY { get; set; }

        readonly GrowlNotifiactions growlNotifications = new GrowlNotifiactions();

        public ToastManager()
        {
            OffsetY = 0;
            // The parameterless form anchors to Application.Current.MainWindow as it is at
            // construction time, with fixed offsets of 1 and 33 and a three-second lifetime.
            _notifier = new Notifier(cfg =>
            {
                cfg.PositionProvider = new WindowPositionProvider(
                    parentWindow: System.Windows.Application.Current.MainWindow,
                    corner: Corner.BottomRight,
                    offsetX: 1,
                    offsetY: 33);

                cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3),
                MaximumNotificationCount.FromCount(8));

                cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
            });
            _notifier.ClearMessages(null);
        }

        /// <summary>
        /// The offsetX and offsetY arguments go to the position provider, and life goes to the
        /// supervisor in seconds. For example, life 5 limits each toast to five seconds on screen.
        /// </summary>
        public ToastManager(Window parentWindow, int offsetX = 1, int offsetY = 33, int life = 5)
        {
            ParentWindow = parentWindow;
            OffsetY = 33;
            _notifier = new Notifier(cfg =>
            {
                cfg.PositionProvider = new WindowPositionProvider(
                    parentWindow: parentWindow,
                    corner: Corner.BottomRight,
                    offsetX: offsetX,
                    offsetY: offsetY);

                cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(life),
                MaximumNotificationCount.FromCount(8));

                cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
            });
            _notifier.ClearMessages(null);
        }

        public void OnUnloaded()
        {
        }

        private readonly Notifier _notifier;

        public void ShowInformation(string title, string message)
        {
            _notifier.ShowInformation(message);
        }

        public void ShowInformation(string title, string message, MessageOptions opts)
        {
            _notifier.ShowInformation(message, opts);
        }

        public void ShowError(string title, string message)
        {
            _notifier.ShowError(message);
        }

        public void ShowSuccess(string title, string message)
        {
            _notifier.ShowSuccess(message);
        }

        /// <summary>
        /// Builds a pack URI to a 32x32 image in the application's resources by inserting the
        /// DPI-dependent path segment for ParentWindow before the icon name. ParentWindow is set
        /// only by the second constructor.
        /// </summary>
        string DPI(string icon)
        {
            return  "pack://application:,,,/Resources/Images/common/32x32/" + DorriNor.Common.DPI.DpiAsPath(ParentWindow) + icon;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The manager owns the notifier it built in its constructor, so disposing the manager
        /// disposes the notifier. The class declares no finalizer, so GC.SuppressFinalize changes
        /// nothing here.
        /// </summary>
        public void Dispose()
        {
            _notifier.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
