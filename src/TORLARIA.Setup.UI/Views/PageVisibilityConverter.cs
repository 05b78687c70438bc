using System.Globalization;
using System.Windows;
using System.Windows.Data;
using TORLARIA.Setup.UI.ViewModels;

namespace TORLARIA.Setup.UI.Views;

/// <summary>Shows an element while the bound <see cref="SetupPage"/> is one of the pages named by the parameter ("A|B").</summary>
public sealed class PageVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter is cast unchecked, so each binding must pass a page list such as "A|B";
        // any value that isn't a SetupPage collapses the element.
        return value is SetupPage page && ((string)parameter).Split('|').Contains(page.ToString())
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Visibility never maps back to a page, so only one-way bindings can use this converter.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
