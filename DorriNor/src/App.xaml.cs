using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Utils;
using Application;
using Database;


namespace DorriNor
{
	public partial class App : System.Windows.Application
    {
		private App()
		{
			CultureInfo ci = CultureInfo.InstalledUICulture;
			
			// Only Russian installs get a Russian interface; every other language falls back to
			// English.
			if (ci.TwoLetterISOLanguageName.ToLower() == "ru")
				Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
			else
				Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
		}

		private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // When the keyboard focus is moved to the TextBox, 
            // select all the text in the TextBox for easy replacement.

            TextBox tb = (TextBox)sender;
            tb.SelectAll();            
        }

        private void PasswordBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            PasswordBox tb = (PasswordBox)sender;
            tb.SelectAll();
        }

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			// Persists user settings changed during the session.
			DorriNor.Properties.Settings.Default.Save();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			try
			{
				// The first dialog closing would otherwise end the application before the logon or
				// main window opens, so every path must call Shutdown itself.
				ShutdownMode = ShutdownMode.OnExplicitShutdown;

				Context context = Context.Instance;

				Boolean showLogon = false;

				Boolean bringToMain = false;

				if (context.FirstRun())
				{
					ServerSetupWindow setupWindow = new ServerSetupWindow(false);

					bool? output = setupWindow.ShowDialog();

					if (output == true)
					{
						if (setupWindow.CompanyType == ServerSetupWindow.TypeOfCompany.New)
						{
							// A new company skips logon and database setup (the wizard signed the
							// manager on), so the licence claim a logon loads is loaded here.
							context.StartUpChecks();

							MainWindow window = new MainWindow();

							Current.MainWindow = window;

							window.ShowDialog();

							Shutdown();
						}
						else if (setupWindow.CompanyType == ServerSetupWindow.TypeOfCompany.Existing)
						{
							showLogon = true;
						}
					}
					else
					{
						Shutdown();
					}
				}
				else
				{
					showLogon = true;
				}

				if (showLogon)
				{
					// The local database must exist and match the current schema before the logon
					// window uses it.
					if (!ClientDatabase.Instance.Exists)
						ClientDatabase.Instance.Create();

					if (ClientDatabase.Instance.ShouldUpgradeDatabase())
						ClientDatabase.Instance.UpgradeDatabase();

					LogonWindow window = new LogonWindow();

					bool? output = window.ShowDialog();

					if (output == true)
					{
						// A user who has not finished onboarding is welcomed before the main window.
						if (!context.UserContext.User.OnBoarded)
							new Welcome.WelcomeWindow(context.UserContext.User).ShowDialog();

						bringToMain = true;
					}

					if (bringToMain)
					{
						MainWindow windowMain = new MainWindow();

						Current.MainWindow = windowMain;

						windowMain.ShowDialog();
					}

					Shutdown();
				}
			}
			catch (DalmeTro.GhostServiceException exc)
			{
				Logger.Instance.Log(exc, true);
				// The message fills its placeholders with the product title and the configured
				// server name.
				MessageBox.Show(String.Format(ResourceStringManager.Instance.ResourceManager.GetString("ServiceErrorFaulted"), ResourceStringManager.Instance.ResourceManager.GetString("Title"), Context.Instance.ProgramInfo.ServerName),
									ResourceStringManager.Instance.ResourceManager.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Hand);
				Shutdown();
			}
			catch (Exception exc)
			{
				Logger.Instance.Log(exc, true);
				MessageBox.Show("An unexpected error occurred whilst setting up your DorriNor server.", "DorriNor", MessageBoxButton.OK, MessageBoxImage.Hand);
				Shutdown();
			}
		}

		private bool mSuppressRequestBringIntoView = false;

		private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
		{
			if (this.mSuppressRequestBringIntoView)
			{
				// A re-entrancy guard.
				return;
			}

			// We always dealt with this.
			e.Handled = true;
			// BringIntoView below raises RequestBringIntoView again on this item; the flag makes
			// that nested call return at once.
			this.mSuppressRequestBringIntoView = true;

			// Instead we simulate bring into view (actually we won't scroll horizontally
			//  - I don't believe).
			TreeViewItem treeViewItem = sender as TreeViewItem;

			if (treeViewItem != null)
			{
				// Starting the rectangle 1000 units to the left and widening it by the same amount
				// keeps the item's left edge inside the target, so the request scrolls vertically
				// without jumping sideways to the item's indent.
				Rect viewPortArea =
				  new Rect(-1000, 0, treeViewItem.ActualWidth + 1000,
					treeViewItem.ActualHeight);
				treeViewItem.BringIntoView(viewPortArea);
			}

			this.mSuppressRequestBringIntoView = false;
		}

		private void OnSelected(object sender, RoutedEventArgs e)
		{
			// When the user has clicked on a child or selected
			// them via the keyboard then bring them into view
			// (knowing that we'll get a request for the
			// selected items bounds which we'll ignore).

			TreeViewItem treeViewItem = (TreeViewItem)sender;
			treeViewItem.BringIntoView();
			e.Handled = true;
		}
	}
}
