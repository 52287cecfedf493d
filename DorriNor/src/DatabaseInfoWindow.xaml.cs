/*
 * Window whose only code loads its XAML-defined layout.
 */
using System.Windows;

namespace DorriNor
{

    public partial class DatabaseInfoWindow : Window
    {
        public DatabaseInfoWindow()
        {
            InitializeComponent();
        }
    }
}
