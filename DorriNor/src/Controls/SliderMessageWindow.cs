/*
 * Drives a sliding message panel made of controls that the caller assigns to its properties, since
 * the class builds none itself. Show sets the text, picks the info icon for the current DPI and
 * plays the show storyboard on SliderPanel. Hide plays the hide storyboard. IsVisable tracks which
 * storyboard ran last, so SliderButtonHandler only hides a panel that is showing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DorriNor.Controls
{
    public class SliderMessageWindow
    {
        public SliderMessageWindow()
        {
            IsVisable = false;
        }

        public bool IsVisable { get; set; }
        public Grid SliderPanel { get; set; }
        /// <summary>
        /// This must hold both "StoryboardShowSliderMessage" and "StoryboardHideSliderMessage"
        /// before Show or Hide is called, or the storyboard lookup yields null.
        /// </summary>
        public ResourceDictionary Resources { private get; set; }
        public Image SlideIcon { get; set; }
        public TextBlock MessageText { get; set; }
        public Image MessageIcon { get; set; }
        public Button ActionButton1 { get; set; }
        public Button ActionButton2 { get; set; }
        public Label Title { get; set; }

        public void Show(string message)
        {
            MessageText.Text = message;
            DpiAware();
            var slide = Resources["StoryboardShowSliderMessage"] as Storyboard;
            slide.Begin(SliderPanel);
            // The flag is set as soon as the animation starts, not when it completes.
            IsVisable = true;
        }

        public void Hide()
        {
            var slide = Resources["StoryboardHideSliderMessage"] as Storyboard;
            // ReSharper disable once PossibleNullReferenceException
            slide.Begin(SliderPanel);
            IsVisable = false;
        }

        private void DpiAware()
        {
            // The DPI-dependent folder segment is inserted between the base image path and the
            // file name.
            string dpiValue = Common.DPI.DpiAsPath(SliderPanel);
            string startPath = "Resources/Images/common/32x32/" + dpiValue;
            MessageIcon.Source = Common.Resource.GetImageSourceFromResource("DorriNor", startPath + "info.png");
        }

        public void SliderButtonHandler(object sender, EventArgs e)
        {
            if (IsVisable)
            {
                Hide();
            }
        }
    }
}
