/*
 * A templated list control with a search box, an item-count label and a filter icon, found by part
 * name when the template is applied. Each change to the search text raises the bubbling
 * SearchTriggeredEvent, and handlers further up the tree read the current text back through
 * FilterText.
 */
using System.Windows;
using System.Windows.Controls;
using DorriNor.Common;


namespace DorriNor
{
    public class FilterBar : ItemsControl
    {
        Image _filterIcon;
        TextBox _searchBox;
        Label _itemsLabel;

        public static readonly RoutedEvent SearchTriggeredEvent;
        static FilterBar()
        {
            SearchTriggeredEvent = EventManager.RegisterRoutedEvent("SearchTriggeredEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterBar));
            // Pointing the default style key at this type makes the theme's FilterBar style, which
            // supplies the PART_ template, apply.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FilterBar), new FrameworkPropertyMetadata(typeof(FilterBar)));
        }

        public override void OnApplyTemplate()
        {
            _searchBox = GetTemplateChild("PART_SearchBox") as TextBox;
            // The search box and icon parts are required, since both are used without a null
            // check; the label may be missing because FilterLabel checks it.
            _searchBox.TextChanged += SearchBox_TextChanged;

            _itemsLabel = GetTemplateChild("PART_ItemsLabel") as Label;
            _filterIcon = GetTemplateChild("PART_FilterIcon") as Image;

            DpiAware();

            base.OnApplyTemplate();
        }

        private void DpiAware()
        {
            string fullPath = "Resources/Images/filter/";
            fullPath += DPI.DpiAsPath(this);
            _filterIcon.Source = Resource.GetImageSourceFromResource("DorriNor", fullPath + "filter.png");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SearchTriggeredEvent));
        }

        public string FilterText
        {
            // Returns null until the template has been applied.
            get => _searchBox?.Text;
        }

        public string FilterLabel
        {
            set
            {
                // A value set before the template is applied is dropped, not stored for later.
                if (_itemsLabel != null)
                {
                    _itemsLabel.Content = value;
                }
            }
        }

    }
}
