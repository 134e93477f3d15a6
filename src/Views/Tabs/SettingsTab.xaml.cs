/*
 * Code-behind for the settings tab, whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;
using GameLauncher.Services;
using GameLauncher.Models;

namespace GameLauncher.Views.Tabs
{
    public partial class SettingsTab : UserControl
    {
        public SettingsTab()
        {
            InitializeComponent();
        }
    }
}
