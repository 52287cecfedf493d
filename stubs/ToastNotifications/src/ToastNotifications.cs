// Stand-in for ToastNotifications (pop-up messages), which no registry here serves.
// Only the members the client uses. A notifier keeps its settings and writes each message as a
// trace line instead of showing a pop-up.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Lifetime.Clear;
using ToastNotifications.Position;

namespace ToastNotifications
{
    /// <summary>
    /// The settings a notifier is given.
    /// </summary>
    public class NotifierConfiguration
    {
        public IPositionProvider PositionProvider { get; set; }
        public INotificationsLifetimeSupervisor LifetimeSupervisor { get; set; }
        public Dispatcher Dispatcher { get; set; }
    }

    /// <summary>
    /// Shows messages; the configuration is read on the first message.
    /// </summary>
    public class Notifier : IDisposable
    {
        private readonly Action<NotifierConfiguration> _configure;
        private NotifierConfiguration _configuration;
        private bool _disposed;

        public Notifier(Action<NotifierConfiguration> configureAction)
        {
            _configure = configureAction;
        }

        /// <summary>
        /// Removes the messages on show; the stand-in keeps none.
        /// </summary>
        public void ClearMessages(IClearStrategy clearStrategy)
        {
        }

        internal void Notify(string kind, string message, MessageOptions options)
        {
            if (_disposed)
            {
                return;
            }
            if (_configuration == null)
            {
                _configuration = new NotifierConfiguration();
                _configure?.Invoke(_configuration);
            }
            Trace.WriteLine(kind + ": " + message);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}

namespace ToastNotifications.Core
{
    /// <summary>
    /// Options for one message.
    /// </summary>
    public class MessageOptions
    {
    }
}

namespace ToastNotifications.Messages
{
    /// <summary>
    /// The kinds of message a notifier shows.
    /// </summary>
    public static class NotifierExtensions
    {
        public static void ShowInformation(this Notifier notifier, string message)
        {
            notifier.Notify("Information", message, null);
        }

        public static void ShowInformation(this Notifier notifier, string message, MessageOptions displayOptions)
        {
            notifier.Notify("Information", message, displayOptions);
        }

        public static void ShowError(this Notifier notifier, string message)
        {
            notifier.Notify("Error", message, null);
        }

        public static void ShowSuccess(this Notifier notifier, string message)
        {
            notifier.Notify("Success", message, null);
        }
    }
}

namespace ToastNotifications.Position
{
    public interface IPositionProvider
    {
    }

    public enum Corner
    {
        BottomRight
    }

    /// <summary>
    /// Places messages in a corner of a window.
    /// </summary>
    public class WindowPositionProvider : IPositionProvider
    {
        public WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
        {
            ParentWindow = parentWindow;
            Corner = corner;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public Window ParentWindow { get; }
        public Corner Corner { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
    }
}

namespace ToastNotifications.Lifetime
{
    public interface INotificationsLifetimeSupervisor
    {
    }

    /// <summary>
    /// How many messages are kept at once.
    /// </summary>
    public class MaximumNotificationCount
    {
        private MaximumNotificationCount(int count)
        {
            Count = count;
        }

        public int Count { get; }

        public static MaximumNotificationCount FromCount(int count)
        {
            return new MaximumNotificationCount(count);
        }
    }

    /// <summary>
    /// Lets a message live for a set time, with at most a set number at once.
    /// </summary>
    public class TimeAndCountBasedLifetimeSupervisor : INotificationsLifetimeSupervisor
    {
        public TimeAndCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, MaximumNotificationCount maximumNotificationCount)
        {
            NotificationLifetime = notificationLifetime;
            MaximumNotificationCount = maximumNotificationCount;
        }

        public TimeSpan NotificationLifetime { get; }
        public MaximumNotificationCount MaximumNotificationCount { get; }
    }
}

namespace ToastNotifications.Lifetime.Clear
{
    public interface IClearStrategy
    {
    }
}
