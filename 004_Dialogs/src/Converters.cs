using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace Dialogs;

// The dialogs' XAML names these as StaticResources; the application puts them into its resources
// under their class names.

/// <summary>
/// true shows the element, anything else collapses it.
/// </summary>
public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility.Visible;
}

/// <summary>
/// Negates a bool, both ways.
/// </summary>
public sealed class BooleanNegationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => value is not true;
}
