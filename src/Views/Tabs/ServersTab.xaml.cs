/*
 * Code-behind for the servers tab, whose constructor only builds the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.Views.Tabs
{
    public partial class ServersTab : UserControl
    {
        public ServersTab()
        {
            InitializeComponent();
        }
    }
}
