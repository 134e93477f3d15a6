/*
 * Only loads the home tab's XAML and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace GameLauncher.Views.Tabs
{
    public partial class HomeTab : UserControl
    {
        public HomeTab()
        {
            InitializeComponent();
        }
    }
}
