using System.Globalization;
using System.Windows.Data;

namespace DraraRix.Desktop.Support
{
    /// <summary>Keeps Latin tokens (table IDs and the like) readable inside Urdu text.
    /// A string containing a Latin letter gets a LEFT-TO-RIGHT MARK (U+200E) appended:
    /// an invisible strong-LTR character that keeps the run left-to-right in RTL layout
    /// without changing anything visible in either language.</summary>
    public sealed class LatinRun : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only ASCII letters count as Latin; strings without one, and non-strings, are
            // returned unchanged.
            if (value is not string s || s.Length == 0 || !s.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z'))
                return value;
            return s + '\u200E'; // invisible in both LTR and RTL
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Strips the mark so a TwoWay binding doesn't write it back into the source.
            if (value is not string s) return Binding.DoNothing;
            // Removes every mark, not just the trailing one.
            return s.Replace("\u200E", "", StringComparison.Ordinal);
        }
    }
}
