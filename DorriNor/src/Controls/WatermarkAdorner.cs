/*
 * Overlays a half-transparent watermark on a control without taking mouse input. A single
 * ContentPresenter is the adorner's only visual child. It is measured and sized to the adorned
 * control's render size, so it covers the control. Its visibility is bound to the control's
 * IsVisible, so the watermark hides along with the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorriNor.Controls
{
    internal class WatermarkAdorner : Adorner
    {
        private readonly ContentPresenter contentPresenter;

        /// <summary>
        /// The adorned element must be a Control, because the Control property casts it, and the
        /// constructor reads its Padding at once.
        /// </summary>
        public WatermarkAdorner(UIElement adornedElement, object watermark)
            : base(adornedElement)
        {
            // Turning off hit-testing lets clicks and focus pass through to the control
            // underneath.
            IsHitTestVisible = false;

            contentPresenter = new ContentPresenter
            {
                Content = watermark,
                Opacity = 0.5,
                Margin = new Thickness(Control.Padding.Left + 4, Control.Padding.Top, Control.Padding.Right, Control.Padding.Bottom)
            };

            // List-like controls centre the watermark in their area, while a ComboBox keeps the
            // text-box style alignment.
            if (Control is ItemsControl && !(Control is ComboBox))
            {
                contentPresenter.VerticalAlignment = VerticalAlignment.Center;
                contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
            }

            var binding = new Binding("IsVisible") { Source = adornedElement, Converter = new BooleanToVisibilityConverter() };
            SetBinding(VisibilityProperty, binding);
        }

        // ------------------------------ Protected -----------------------------------

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        // ------------------------------ Private -----------------------------------

        private Control Control
        {
            get { return (Control)AdornedElement; }
        }

        // ------------------------------ Protected -----------------------------------

        protected override Visual GetVisualChild(int index)
        {
            // There is exactly one child, so the index is not checked.
            return contentPresenter;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            contentPresenter.Measure(Control.RenderSize);
            // The watermark reports the control's current size rather than the offered constraint,
            // so it sizes to match the control.
            return Control.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
