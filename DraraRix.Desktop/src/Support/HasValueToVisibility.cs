/*
 * Turns a bound value into Visible or Collapsed for one-way bindings, and is the only visibility
 * rule in this group of files.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DraraRix.Desktop.Support
{
    /// <summary>Visible when the value has content. ConverterParameter="!" inverts.
    /// Null / false / empty string / int not above 0 / decimal 0 = hidden.</summary>
    public sealed class HasValueToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value of a type not listed here, such as a DateTime, counts as content. A
            // negative int is hidden.
            bool has = value switch
            {
                bool b => b,
                string s => s.Length > 0,
                int i => i > 0,
                decimal d => d != 0m,
                null => false,
                _ => true,
            };
            // XOR with the "!" flag inverts the result: an empty string with "!" gives true, so
            // Visible.
            return (has ^ (parameter?.ToString() == "!")) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only one-way bindings work; any write back to the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
