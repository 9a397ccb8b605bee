/*
 * Three WPF binding converters map between bool and Visibility, or flip a bool. Only a boxed true
 * counts as true, so null, false or any non-bool value takes the false branch.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FPCMConsole.Converters;

/// <summary>Converts bool → Visibility (true = Visible).</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A null or non-bool source yields Collapsed, so an unset binding hides the element.
    /// </summary>
    public object Convert(object value, Type t, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture) =>
        value is Visibility.Visible;
}

/// <summary>Inverse of <see cref="BoolToVisibilityConverter"/>.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Both Hidden and Collapsed map back to true, because anything other than Visible counts as
    /// not visible.
    /// </summary>
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture) =>
        value is not Visibility.Visible;
}

/// <summary>Converts bool → inverted bool (e.g. for IsEnabled from "not recording").</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, CultureInfo culture) =>
        value is not true;

    /// <summary>
    /// ConvertBack negates exactly as Convert does, so true becomes false and converts back to
    /// true.
    /// </summary>
    public object ConvertBack(object value, Type t, object parameter, CultureInfo culture) =>
        value is not true;
}
