using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DraraRix.Client.Http;

namespace DraraRix.Desktop.Support
{
    /// <summary>Runtime locale for the desktop app. EN renders raw keys (no key files);
    /// UR loads the embedded ur tables and falls back per-key to EN.
    /// Bindings to this object refresh on Use();
    /// anything wanting a full re-render subscribes to PropertyChanged.</summary>
    public sealed class L : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public static L Instance { get; } = new();

        static readonly CultureInfo UrCulture = CultureInfo.GetCultureInfo("ur-PK");

        public string Locale { get; private set; } = "en";
        public bool IsUrdu => Locale == "ur";
        public CultureInfo Culture => IsUrdu ? UrCulture : CultureInfo.InvariantCulture;
        public FlowDirection Direction => IsUrdu ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        public string this[string key] => Get(key);

        public void Use(string locale)
        {
            // Anything other than "ur", null included, is treated as EN.
            var next = locale == "ur" ? "ur" : "en";
            // A repeated switch to the same locale raises no events, so no rebinding takes place.
            if (next == Locale) return;
            Locale = next;
            // Item[] refreshes every binding through the indexer.
            PropertyChanged?.Invoke(this, new(Binding.IndexerName));
            PropertyChanged?.Invoke(this, new(nameof(Locale)));
            PropertyChanged?.Invoke(this, new(nameof(IsUrdu)));
            PropertyChanged?.Invoke(this, new(nameof(Direction)));
        }

        /// <summary>
        /// EN always returns the key itself; in UR a key missing from the tables also falls back to
        /// the key.
        /// </summary>
        public string Get(string key) => IsUrdu && _ur.TryGetValue(key, out var v) ? v : key;
        /// <summary>
        /// Looks up the Urdu text whatever the current locale is; null when the key has no entry.
        /// </summary>
        public string? Urdu(string key) => _ur.TryGetValue(key, out var v) ? v : null;
        public static string T(string key, params (string Name, object? Value)[] args)
        {
            var t = Instance.Get(key);
            // Longest name first, so :name doesn't replace the start of :names.
            foreach (var (k, v) in args.OrderByDescending(a => a.Name.Length))
                t = t.Replace(':' + k, v?.ToString() ?? "", StringComparison.Ordinal);
            return t;
        }

        /// <summary>Display text for a service refusal: the service's template
        /// translated with its args; without a template the service's EN sentence
        /// is looked up as a key. In EN the service sentence is already the text.</summary>
        public static string Error(string message, string? template,
            IReadOnlyDictionary<string, string>? args = null)
        {
            // EN returns the service sentence even when a template exists; template and args apply
            // only in UR.
            if (!Instance.IsUrdu) return message;
            return template is null
                ? Instance.Get(message)
                : T(template, (args ?? new Dictionary<string, string>()).Select(p => (p.Key, (object?)p.Value)).ToArray());
        }

        // The embedded ur.json, topped up per key from ur.app.json and ur.help.json
        // (keys already in ur.json are kept). A missing resource reads as an empty
        // table, so those keys render in EN.
        static Dictionary<string, string> Load()
        {
            var asm = Assembly.GetExecutingAssembly();
            Dictionary<string, string> Read(string suffix)
            {
                var names = asm.GetManifestResourceNames();
                // Matched by suffix, so the resource's namespace prefix does not matter; if
                // several end the same way, the first listed wins.
                var n = names.FirstOrDefault(name => name.EndsWith(suffix, StringComparison.Ordinal));
                if (n is null)
                    return [];
                using var s = asm.GetManifestResourceStream(n)!;
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? [];
            }
            var tables = Read(".ur.json");
            // TryAdd keeps entries already in ur.json, giving ur.json precedence over app and help
            // tables.
            foreach (var (k, v) in Read(".ur.app.json"))
                tables.TryAdd(k, v);
            foreach (var (k, v) in Read(".ur.help.json"))
                tables.TryAdd(k, v);
            return tables;
        }

        /// <summary>
        /// Loaded once, when the singleton is built; changes to resources need a restart.
        /// </summary>
        readonly Dictionary<string, string> _ur = Load();
    }

    /// <summary>ApiException refusal text that follows the app language:
    /// the service's template + args rendered in the current L locale.
    /// In EN the service's own sentence is the text.</summary>
    public static class ApiErrorText
    {
        public static string Text(this ApiException e) =>
            L.Error(e.Message, e.Template, e.Args);
    }

    /// <summary>XAML markup extension: &lt;Run Text="{loc:T key}" /&gt; resolves from L
    /// and updates when the locale changes. Upper=true upper-cases the text.</summary>
    [MarkupExtensionReturnType(typeof(BindingExpression))]
    public sealed class TExtension(string key) : MarkupExtension
    {
        public string Key { get; set; } = key;
        public bool Upper { get; set; }

        /// <summary>
        /// Binding to Locale is only a trigger; the converter ignores the value and reads the key
        /// from ConverterParameter.
        /// </summary>
        public override object ProvideValue(IServiceProvider sp) =>
            new Binding(nameof(Support.L.Locale)) // re-runs the converter on every locale switch
            {
                Source = L.Instance,
                Mode = BindingMode.OneWay,
                Converter = Upper ? Words.Caps : Words.Plain,
                ConverterParameter = Key,
            }.ProvideValue(sp);

        sealed class Words(bool upper) : IValueConverter
        {
            public static readonly Words Plain = new(false), Caps = new(true);
            public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
                => upper
                    ? L.Instance.Get((string)parameter!).ToUpperInvariant()
                    : L.Instance.Get((string)parameter!);
            public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
                => Binding.DoNothing;
        }
    }
}
