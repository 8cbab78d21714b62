using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lotr.Updater.ViewModels;

// Visible when the value equals the parameter, or, without a parameter, when the value is
// true, non-zero, a non-empty string, a non-empty collection or any other non-null value.
public sealed class VisibleWhen : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool on;
        // With a parameter, both sides are compared as invariant-culture strings ignoring case, so
        // an enum value matches its name and 3 matches "3".
        if (parameter != null) on = string.Equals(System.Convert.ToString(value, CultureInfo.InvariantCulture),
                                                  System.Convert.ToString(parameter, CultureInfo.InvariantCulture),
                                                  StringComparison.OrdinalIgnoreCase);
        else if (value is bool b) on = b;
        else if (value is int i) on = i != 0;
        else if (value is string s) on = !string.IsNullOrEmpty(s);
        else if (value is ICollection c) on = c.Count > 0;
        else on = value != null;

        // Invert applies after every rule, including the parameter comparison.
        if (Invert) on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only; a two-way binding that writes back will throw.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// Page navigation as a property state: matches when the bound value equals the converter
// parameter. ConvertBack (on checked = true) returns the parameter parsed as a Page.
public sealed class PageIs : IValueConverter
{
    /// <summary>
    /// Compares with the current culture's string form, unlike VisibleWhen, which uses the
    /// invariant culture.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Equals(System.Convert.ToString(value), System.Convert.ToString(parameter), StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An unchecked radio button leaves the source untouched, so only the newly checked option
        // sets the page.
        if (value is not bool isChecked || !isChecked) return Binding.DoNothing;
        // The parameter must be a valid Page name; anything else throws from Enum.Parse.
        return Enum.Parse(typeof(Page), System.Convert.ToString(parameter));
    }
}
