using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Resources;
using System.Reflection;
using DorriNor.Common;

using Application;
using GVSecurity;
using FileShredder;

namespace DorriNor.Common
{
    /// <summary>
    /// Handles interaction with Password Helpers
    /// </summary>
    public class Password
    {
        /// <summary>
        /// Prick up on password strength as calculated by Zxcvbn
        /// </summary>
        public enum ePasswordStrength
        {
            None = 0,
            Weak,
            Fair,
            Better,
            Strong,
            Best,
            Common
        };

#region Interface

        /// <summary>
        /// The entire show for validating passwords
        /// </summary>
        public static bool Validate(ref TextBox lhs, ref TextBox rhs)
        {
            return Validate(lhs.Text, rhs.Text);
        }

        public static bool Validate(ref PasswordBox lhs, ref PasswordBox rhs)
        {
            return Validate(lhs.Password, rhs.Password);
        }

        public static bool Validate(string p1, string p2)
        {
            var retVal = false;
            // Statuses other than the three handled ones return false without showing a message.
            var status = Context.Instance.SecurityContext.ValaidatePassword(p1, p2);
            var _rm = new ResourceManager("DorriNor.Properties.Resources", Assembly.GetExecutingAssembly());

            if (status == PasswordUtils.Status.Success)
            {
                retVal = true;
            }
            else if (status == PasswordUtils.Status.TooShort)
            {
                System.Windows.MessageBox.Show(_rm.GetString("PasswordIsTooShort"), _rm.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (status == PasswordUtils.Status.NoMatch)
            {
                System.Windows.MessageBox.Show(_rm.GetString("PasswordsDoNotMatch"), _rm.GetString("Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return retVal;
        }

        /// <summary>
        /// Determines the strength of a password based on a TextBox item
        /// </summary>
        /// <param name="passwordBox">The textbox</param>
        /// <param name="progressImage">imaage to place the pretty color in</param>
        /// <param name="passwordStrengthInfo">A textblock that will be desplayed near the image</param>
        /// <returns>ePasswordStrength</returns>
        public static PasswordUtils.ePasswordStrength PasswordStrength(TextBox passwordBox, Image progressImage, TextBlock passwordStrengthInfo)
        {
            return PasswordStrength(passwordBox.Text, progressImage, passwordStrengthInfo);
        }

        /// <summary>
        /// Determines the strength of a password based on a PasswordBox item
        /// </summary>
        /// <param name="passwordBox">The textbox</param>
        /// <param name="progressImage">imaage to place the pretty color in</param>
        /// <param name="passwordStrengthInfo">A textblock that will be desplayed near the image</param>
        /// <returns>ePasswordStrength</returns>
        public static PasswordUtils.ePasswordStrength PasswordStrength(PasswordBox passwordBox, Image progressImage, TextBlock passwordStrengthInfo)
        {
            return PasswordStrength(passwordBox.Password, progressImage, passwordStrengthInfo);
        }

        /// <summary>
        /// Determines the strength of a Master Key password based on a TextBox item
        /// </summary>
        /// <param name="passwordBox">The textbox</param>
        /// <param name="progressImage">imaage to place the pretty color in</param>
        /// <param name="passwordStrengthInfo">A textblock that will be desplayed near the image</param>
        /// <returns>bool</returns>
        public static bool MasterKeyStrength(TextBox passwordBox, Image progressImage, TextBlock passwordStrengthInfo)
        {
            return MasterKeyStrength(passwordBox.Text, progressImage, passwordStrengthInfo);
        }

        /// <summary>
        /// Determines the strength of a Master Key password based on a PasswordBox item
        /// </summary>
        /// <param name="passwordBox">The textbox</param>
        /// <param name="progressImage">imaage to place the pretty color in</param>
        /// <param name="passwordStrengthInfo">A textblock that will be desplayed near the image</param>
        /// <returns>bool</returns>
        public static bool MasterKeyStrength(PasswordBox passwordBox, Image progressImage, TextBlock passwordStrengthInfo)
        {
            return MasterKeyStrength(passwordBox.Password, progressImage, passwordStrengthInfo);
        }

        /// <summary>
        /// Determines the strength of a password
        /// </summary>
        public static bool MasterKeyStrength(string p, Image progressImage, TextBlock passwordStrengthInfo)
        {
            var _rm = new ResourceManager("DorriNor.Properties.Resources", Assembly.GetExecutingAssembly());
            var strength = Context.Instance.SecurityContext.MasterKeyStrength(p);

            // There is no Weak branch, so a Weak result leaves the previous image and text in
            // place but still returns false.
            if (strength == PasswordUtils.ePasswordStrength.Common)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/common.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_common");
            }
            else if (strength == PasswordUtils.ePasswordStrength.None)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_weak.png");
                passwordStrengthInfo.Text = _rm.GetString("MasterKeyStrength_TooShort");
            }
            else if (strength == PasswordUtils.ePasswordStrength.Fair)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_fair.png");
                passwordStrengthInfo.Text = _rm.GetString("MasterKeyStrength_2");
            }
            else if (strength == PasswordUtils.ePasswordStrength.Better)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_better.png");
                passwordStrengthInfo.Text = _rm.GetString("MasterKeyStrength_3");
            }
            else if (strength == PasswordUtils.ePasswordStrength.Strong)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_strong.png");
                passwordStrengthInfo.Text = _rm.GetString("MasterKeyStrength_4");
            }
            else if (strength == PasswordUtils.ePasswordStrength.Best)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_best.png");
                passwordStrengthInfo.Text = _rm.GetString("MasterKeyStrength_5");
            }


            // Only Better, Strong and Best are accepted; None, Weak, Fair and Common are rejected.
            if (strength <= PasswordUtils.ePasswordStrength.Fair || strength == PasswordUtils.ePasswordStrength.Common)
                return false;

            return true;
        }

        /// <summary>
        /// Determines the strength of a password based on a TextBox item
        /// </summary>
        /// <param name="passwordBox">The textbox</param>
        /// <param name="progressImage">imaage to place the pretty color in</param>
        /// <param name="passwordStrengthInfo">A textblock that will be desplayed near the image</param>
        /// <param name="LiveBreachCheckbox">A label that will be toggled based on if the password has been pwned</param>
        /// <returns>PwnedStatus</returns>
        public static PwnedStatus HaveIBeenPwned(TextBox passwordBox, Image progressImage, TextBlock passwordStrengthInfo, CheckBox LiveBreachCheckbox, bool isMasterKey = false)
        {
            return HaveIBeenPwned(passwordBox.Text, progressImage, passwordStrengthInfo, LiveBreachCheckbox, isMasterKey);
        }

        /// <summary>
        /// Determines the strength of a password based on a PasswordBox item
        /// </summary>
        /// <param name="passwordBox">The textbox</param>
        /// <param name="progressImage">imaage to place the pretty color in</param>
        /// <param name="passwordStrengthInfo">A textblock that will be desplayed near the image</param>
        /// <param name="LiveBreachCheckbox">A label that will be toggled based on if the password has been pwned</param>
        /// <returns>PwnedStatus</returns>
        public static PwnedStatus HaveIBeenPwned(PasswordBox passwordBox, Image progressImage, TextBlock passwordStrengthInfo, CheckBox LiveBreachCheckbox, bool isMasterKey = false)
        {
            return HaveIBeenPwned(passwordBox.Password, progressImage, passwordStrengthInfo, LiveBreachCheckbox, isMasterKey);
        }

        /// <summary>
        /// Determines if a password has been pwned - checked on a background worker
        /// </summary>
        public static PwnedStatus HaveIBeenPwned(string p, Image progressImage, TextBlock passwordStrengthInfo, CheckBox LiveBreachCheckbox, bool isMasterKey)
        {
            var _rm = new ResourceManager("DorriNor.Properties.Resources", Assembly.GetExecutingAssembly());
            // The check runs asynchronously, so the returned value is always Failure; the real
            // result is only shown by the completion handler.
            var status = PwnedStatus.Failure;

            var bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += (_, __) =>
            {
                status = Context.Instance.SecurityContext.HaveIBeenPwned(p);
                return;
            };

            // Runs on the UI thread that started the worker, so the image, text and checkbox can
            // be changed here.
            bw.RunWorkerCompleted += (_, __) =>
            {
                if (status == PwnedStatus.Failure)
                {
                    progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/pwned.png");
                    passwordStrengthInfo.Text = ResourceStringManager.Instance.ResourceManager.GetString("PasswordPwnedMessage");
                }
                else if (status == PwnedStatus.NoInternetConnection)
                {
                    System.Windows.MessageBox.Show(ResourceStringManager.Instance.ResourceManager.GetString("PwnedPasswordNoInternet"),
                        ResourceStringManager.Instance.ResourceManager.GetString("Title"),
                        MessageBoxButton.OK, MessageBoxImage.Hand);

                    // Unticking the checkbox turns the live check off after a connection failure.
                    if (LiveBreachCheckbox != null)
                        LiveBreachCheckbox.IsChecked = false;
                }
                else
                {
                    // When the password is not breached, the normal strength display is refreshed,
                    // using master key rules when asked.
                    if (isMasterKey)
                    {
                        MasterKeyStrength(p, progressImage, passwordStrengthInfo);
                    }
                    else
                    {
                        PasswordStrength(p, progressImage, passwordStrengthInfo);
                    }
                }

                return;
            };

            bw.RunWorkerAsync();
            return status;
        }

        /// <summary>
        /// Determines the strength of a password
        /// </summary>
        public static PasswordUtils.ePasswordStrength PasswordStrength(string p, Image progressImage, TextBlock passwordStrengthInfo)
        {
            var retVal = Context.Instance.SecurityContext.PasswordStrength(p);
            var _rm = new ResourceManager("DorriNor.Properties.Resources", Assembly.GetExecutingAssembly());

            if (retVal == PasswordUtils.ePasswordStrength.Common)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/common.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_common");
            }
            else if (retVal == PasswordUtils.ePasswordStrength.None)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_weak.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_none");
            }
            else if (retVal == PasswordUtils.ePasswordStrength.Weak)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_weak.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_1");
            }
            else if (retVal == PasswordUtils.ePasswordStrength.Fair)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_fair.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_2");
            }
            else if (retVal == PasswordUtils.ePasswordStrength.Better)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_better.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_3");
            }
            else if (retVal == PasswordUtils.ePasswordStrength.Strong)
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_strong.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_4");
            }
            else
            {
                progressImage.Source = Resource.GetImageSourceFromResource("DorriNor", "Resources/Images/PasswordStrengthIndicator/progress_best.png");
                passwordStrengthInfo.Text = _rm.GetString("PasswordStrength_5");
            }

            return retVal;
        }

#endregion
    }
}
