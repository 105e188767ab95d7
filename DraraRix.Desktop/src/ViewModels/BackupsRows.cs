using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The translated English-key strings usable from view models — used for the row labels and the badges.
/// </summary>
public static class BackupWords
{
    /// <summary>The translation line for an English key.</summary>
    public static string Get(string key) => L.Instance.Get(key);

    /// <summary>:name substitution, longest name first so the longer key wins.</summary>
    public static string T(string key, params (string Key, object? Value)[] args)
    {
        var line = Get(key);
        // Longest names go first, so ":count" cannot be partly replaced by a shorter ":n"-style
        // key such as ":c".
        foreach (var (k, v) in args.OrderByDescending(a => a.Key.Length))
            line = line.Replace(":" + k, v?.ToString() ?? "", StringComparison.Ordinal);
        return line;
    }

    /// <summary>An opaque message from the bootstrap or the daemon — a translation key here, the text itself when English.</summary>
    public static string Message(string? message, string? template, IReadOnlyDictionary<string, string>? args) =>
        L.Instance.IsUrdu
            ? template is not null ? T(template, (args ?? new Dictionary<string, string>()).Select(p => (p.Key, (object?)p.Value)).ToArray()) : Get(message!)
            : message!;
}

/// <summary>
/// A translated string for XAML, bound to the current locale so a language switch re-reads it.
/// </summary>
[MarkupExtensionReturnType(typeof(BindingExpression))]
public sealed class BackupTExtension(string key) : MarkupExtension
{
    /// <summary>The English-named key for the translated string.</summary>
    public string Key { get; set; } = key;

    /// <summary>Upper-case the translated text.</summary>
    public bool Upper { get; set; }

    /// <summary>
    /// The path "Locale" exists only to give WPF a property to watch; the converter ignores its
    /// value and looks the key up again.
    /// </summary>
    public override object ProvideValue(IServiceProvider sp) => new Binding("Locale")
    {
        // The binding re-reads whenever L notifies, so switching language changes every live binding.
        Source = L.Instance,
        Mode = BindingMode.OneWay,
        Converter = new Words(Upper),
        ConverterParameter = Key,
    }.ProvideValue(sp);

    /// <summary>
    /// Upper-casing is invariant, so the result does not depend on the thread culture.
    /// </summary>
    private sealed class Words(bool upper) : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            upper ? BackupWords.Get((string)parameter).ToUpperInvariant() : BackupWords.Get((string)parameter);

        /// <summary>
        /// Labels are one-way; a write-back from the target is dropped.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
}

/// <summary>
/// Which wing a string's first strong letter lives in. Arabic/Urdu script
/// is RTL; a Latin first letter is LTR; otherwise the interface's own direction.
/// </summary>
public sealed class AutoDirection : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Scans for the first strong letter: the Arabic-script ranges win as right-to-left, any other
    /// letter as left-to-right; digits and punctuation are skipped.
    /// </summary>
    public static FlowDirection Of(string? text)
    {
        foreach (var ch in text ?? "")
        {
            if (ch is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF')
                return FlowDirection.RightToLeft;
            if (char.IsLetter(ch)) return FlowDirection.LeftToRight;
        }
        // Empty, null or letterless text follows the interface's own direction.
        return L.Instance.Direction;
    }

    /// <summary>The same string, fenced as a strong LTR run so a neighbouring word can't flip it.</summary>
    public static string Ltr(string text) => "\u200E" + text + "\u200E";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Of(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>One backup file, with the small state that belongs to its row alone.</summary>
public sealed partial class BackupItem(BackupFile b) : ObservableObject
{
    /// <summary>The daemon's view of the file.</summary>
    public BackupFile B { get; } = b;

    [ObservableProperty] private bool _checking;

    /// <summary>Why it was taken — translated.</summary>
    public string Reason => BackupWords.Get(B.Reason switch
    {
        "nightly" => "Nightly",
        "shift_close" => "Shift close",
        "upgrade" => "Before an upgrade",
        _ => "Manual",
    });

    /// <summary>When it was taken.</summary>
    public string Created => BackupsViewModel.When(B.Created);

    /// <summary>The size, in the figure the office reads best.</summary>
    public string Size => B.SizeBytes < 1024 * 1024
        ? Math.Max(1, B.SizeBytes / 1024).ToString("#,0", CultureInfo.InvariantCulture) + " KB"
        : (B.SizeBytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>The first twelve hash characters — the part a phone call can carry.</summary>
    public string Sha => B.Sha256.Length <= 12 ? B.Sha256 : B.Sha256[..12];
}

/// <summary>
/// One headline row of a restore preview: the live figure beside the restored one.
/// </summary>
public sealed record BackupCheckRow(string Item, string? Restored, string? Live)
{
    /// <summary>
    /// Two missing figures also count as the same.
    /// </summary>
    public bool Same => Live == Restored;

    /// <summary>The translated headline (configuration / fee structures…).</summary>
    public string Label => BackupWords.Get(Item is { Length: > 0 } s ? char.ToUpperInvariant(s[0]) + s[1..] : Item);

    public string LiveText => Live ?? "—";
}
