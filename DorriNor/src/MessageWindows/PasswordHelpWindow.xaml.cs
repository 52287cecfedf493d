/*
 * Shows a password help window whose clickable text opens the program's configured Have I Been
 * Pwned link through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Application;

namespace DorriNor.MessageWindows
{
    /// <summary>
    /// Interaction logic for PasswordHelpWindow.xaml
    /// </summary>
    public partial class PasswordHelpWindow : Window
    {
        #region Constructors

        public PasswordHelpWindow()
        {
            InitializeComponent();
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(Context.Instance.ProgramInfo.HaveIBeenPwnedLink);
        }

        #endregion Constructors
    }
}
