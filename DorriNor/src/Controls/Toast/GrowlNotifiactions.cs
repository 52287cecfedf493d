namespace DorriNor.Controls.Toast
{
    /// <summary>
    /// The notifications a ToastManager has raised. Toasts are shown by the notifier itself, so
    /// this only keeps them together.
    /// </summary>
    public class GrowlNotifiactions
    {
        public Notifications Notifications { get; private set; }

        public GrowlNotifiactions()
        {
            Notifications = new Notifications();
        }
    }
}
