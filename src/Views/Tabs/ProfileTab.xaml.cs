/*
 * Only loads the profile tab's XAML and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace GameLauncher.Views.Tabs
{
    public partial class ProfileTab : UserControl
    {
        public ProfileTab()
        {
            InitializeComponent();
        }
    }
}
