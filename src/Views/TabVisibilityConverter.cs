using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GameLauncher.Views
{
    /// <summary>
    /// Visible when the bound tab name (CurrentTab) equals ConverterParameter, otherwise Collapsed.
    /// </summary>
    public class TabVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is string tab && tab == parameter as string ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
