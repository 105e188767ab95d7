/*
 * Supplies the wording for the update banner, dialog and settings group in English or Urdu. Code
 * calls Get or T with the English sentence as the key. XAML uses UpdTExtension, which builds a
 * one-way binding on L.Instance's Locale whose converter calls Get each time the binding updates.
 * Get and T share one static Urdu table keyed by the English text, so a key must be spelled the
 * same at the call site and in the table. Markers such as :version stay literal in both languages
 * and only T fills them.
 */
using System.Windows.Data;
using System.Windows.Markup;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Services.AutoUpdate;

/// <summary>
/// User words for the update banner, the dialog and the settings group.
/// Urdu wins whenever Urdu is chosen; in English the key itself is the
/// sentence.
/// </summary>
public static class UpdateWords
{
    /// <summary>
    /// Keys compare ordinally, so case, punctuation and characters such as the ellipsis or the
    /// middle dot must match the caller's key exactly. Entries use the indexer form, so a key
    /// written twice keeps its later value instead of throwing when the class initialises. Each
    /// Urdu value carries the same :name markers as its key, so T can fill either language.
    /// </summary>
    private static readonly Dictionary<string, string> Urdu = new(StringComparer.Ordinal)
    {
        ["Software update"] = "سافٹ ویئر اپ ڈیٹ",
        ["DraraRix updates itself, safely and quietly"] = "ایجوبرینز خود کو محفوظ اور خاموشی سے اپ ڈیٹ کرتا ہے",
        ["Installed version"] = "نصب ورژن",
        ["Channel"] = "چینل",
        ["Stable"] = "مستحکم",
        ["Beta"] = "بیٹا",
        ["Last check"] = "آخری جانچ",
        ["Never"] = "کبھی نہیں",
        ["This computer"] = "یہ کمپیوٹر",
        ["Campus host"] = "کیمپس ہوسٹ",
        ["Counter workstation"] = "کاؤنٹر ورک اسٹیشن",
        ["Check now"] = "ابھی جانچیں",
        ["Install now"] = "ابھی انسٹال کریں",
        ["Later"] = "بعد میں",
        ["What's new"] = "نیا کیا ہے",
        ["What's new in :version"] = ":version میں نیا کیا ہے",
        ["Up to date"] = "تازہ ترین",
        ["DraraRix is up to date."] = "ایجوبرینز تازہ ترین ہے۔",
        ["Automatic updates are on"] = "خودکار اپ ڈیٹس آن ہیں",
        ["Automatic updates are not running on this computer"] = "اس کمپیوٹر پر خودکار اپ ڈیٹس نہیں چل رہیں",
        ["The DraraRix Update service is not running. DraraRix keeps working as it is; new versions come with the installer until the service runs again (run the DraraRix setup once more to repair it)."]
            = "ایجوبرینز اپ ڈیٹ سروس نہیں چل رہی۔ ایجوبرینز ویسے ہی کام کرتا رہے گا؛ نئے ورژن انسٹالر سے آئیں گے جب تک سروس دوبارہ نہ چلے (ٹھیک کرنے کے لیے ایجوبرینز سیٹ اپ دوبارہ چلائیں)۔",
        ["Downloading DraraRix :version"] = "ایجوبرینز :version ڈاؤن لوڈ ہو رہا ہے",
        [":done of :total MB · slowly while someone is working"] = ":total میں سے :done ایم بی · جب کوئی کام کر رہا ہو تو آہستہ",
        ["DraraRix :version is ready to install"] = "ایجوبرینز :version انسٹال کے لیے تیار ہے",
        ["DraraRix :version is being installed"] = "ایجوبرینز :version انسٹال ہو رہا ہے",
        ["It installs by itself when DraraRix is closed, or tonight (1 to 5 AM) — never while anyone is working."]
            = "یہ خود انسٹال ہو گا جب ایجوبرینز بند ہو، یا آج رات (1 سے 5 بجے) — کبھی بھی کام کے دوران نہیں۔",
        ["It installs in a moment: nobody is working."] = "یہ ابھی انسٹال ہو گا: کوئی کام نہیں کر رہا۔",
        ["This counter updates to match the campus server as soon as DraraRix is left idle."]
            = "یہ کاؤنٹر کیمپس سرور سے ملنے کے لیے اپ ڈیٹ ہو گا جیسے ہی ایجوبرینز فارغ چھوڑا جائے۔",
        ["DraraRix is closing for the update."] = "اپ ڈیٹ کے لیے ایجوبرینز بند ہو رہا ہے۔",
        ["Waiting: :reason."] = "انتظار: :reason۔",
        ["Required update"] = "لازمی اپ ڈیٹ",
        ["An important update is ready"] = "ایک اہم اپ ڈیٹ تیار ہے",
        ["DraraRix :version fixes something important. Install it now, or it installs by itself at the next quiet moment — never in the middle of work."]
            = "ایجوبرینز :version ایک اہم چیز درست کرتا ہے۔ اسے ابھی انسٹال کریں، ورنہ یہ اگلے فارغ لمحے میں خود انسٹال ہو جائے گا — کبھی کام کے بیچ میں نہیں۔",
        ["Remind me in an hour"] = "ایک گھنٹے بعد یاد دلائیں",
        ["Only an administrator can install now. It installs by itself at the next quiet moment."]
            = "صرف ایڈمنسٹریٹر ابھی انسٹال کر سکتا ہے۔ یہ اگلے فارغ لمحے میں خود انسٹال ہو جائے گا۔",
        ["DraraRix :version is ready"] = "ایجوبرینز :version تیار ہے",
        ["It installs when DraraRix is closed, or tonight. Your work is never interrupted."]
            = "یہ ایجوبرینز بند ہونے پر، یا آج رات انسٹال ہو گا۔ آپ کا کام کبھی نہیں رکے گا۔",
        ["DraraRix is updating…"] = "ایجوبرینز اپ ڈیٹ ہو رہا ہے…",
        ["Do not turn off this computer."] = "یہ کمپیوٹر بند نہ کریں۔",
        ["DraraRix opens by itself when the update is done. It usually takes a few minutes."]
            = "اپ ڈیٹ مکمل ہونے پر ایجوبرینز خود کھل جائے گا۔ اس میں عموماً چند منٹ لگتے ہیں۔",
        ["Backing up the school's data"] = "اسکول کے ڈیٹا کا بیک اپ",
        ["Installing DraraRix :version"] = "ایجوبرینز :version انسٹال ہو رہا ہے",
        ["Starting DraraRix"] = "ایجوبرینز شروع ہو رہا ہے",
        ["Getting ready"] = "تیاری",
        ["Going back to DraraRix :version"] = "ایجوبرینز :version پر واپسی",
        ["DraraRix :version is ready"] = "ایجوبرینز :version تیار ہے",
        ["Opening DraraRix…"] = "ایجوبرینز کھل رہا ہے…",
        ["The update did not finish"] = "اپ ڈیٹ مکمل نہیں ہوئی",
        ["DraraRix :version runs again; nothing was lost. Fenrelia has been told."]
            = "ایجوبرینز :version دوبارہ چل رہا ہے؛ کچھ ضائع نہیں ہوا۔ اننو برینز کو اطلاع دے دی گئی ہے۔",
        ["Updated to DraraRix :version"] = "ایجوبرینز :version میں اپ ڈیٹ ہو گیا",
        ["A verified backup was made first. Nothing you need to do."]
            = "پہلے ایک تصدیق شدہ بیک اپ بنایا گیا۔ آپ کو کچھ کرنے کی ضرورت نہیں۔",
        ["How updates work"] = "اپ ڈیٹس کیسے کام کرتی ہیں",
        ["Signed by Fenrelia"] = "اننو برینز کے دستخط شدہ",
        ["Every update is checked against Fenrelia' signature before it is downloaded and again before it installs."]
            = "ہر اپ ڈیٹ ڈاؤن لوڈ سے پہلے اور انسٹال سے پہلے دوبارہ اننو برینز کے دستخط سے جانچی جاتی ہے۔",
        ["Never during work"] = "کام کے دوران کبھی نہیں",
        ["Never while a cash drawer or a counter is in use; when DraraRix is closed, or at night."]
            = "جب کیش دراز یا کاؤنٹر استعمال میں ہو تو کبھی نہیں؛ جب ایجوبرینز بند ہو، یا رات کو۔",
        ["Backed up first"] = "پہلے بیک اپ",
        ["The campus host makes a verified backup before every update."]
            = "کیمپس ہوسٹ ہر اپ ڈیٹ سے پہلے ایک تصدیق شدہ بیک اپ بناتا ہے۔",
        ["Goes back by itself"] = "خود واپس آ جاتا ہے",
        ["If the new version does not start, the previous one comes back without a question."]
            = "اگر نیا ورژن شروع نہ ہو تو پچھلا ورژن بغیر پوچھے واپس آ جاتا ہے۔",
        ["Counters follow the host"] = "کاؤنٹر ہوسٹ کے پیچھے",
        ["Counter computers take exactly the campus host's version from it — they need no internet."]
            = "کاؤنٹر کمپیوٹر کیمپس ہوسٹ سے بالکل اسی کا ورژن لیتے ہیں — انہیں انٹرنیٹ کی ضرورت نہیں۔",
        ["Needs attention"] = "توجہ درکار",
        ["This build has no release key yet: it checks for updates but installs nothing by itself."]
            = "اس بلڈ میں ابھی ریلیز کی نہیں: یہ اپ ڈیٹس جانچتا ہے مگر خود کچھ انسٹال نہیں کرتا۔",
        ["DraraRix checked a moment ago."] = "ایجوبرینز نے ابھی جانچا تھا۔",
        ["Checking for updates…"] = "اپ ڈیٹس کی جانچ ہو رہی ہے…",
        ["from the campus host"] = "کیمپس ہوسٹ سے",
        ["from DraraRix online"] = "ایجوبرینز آن لائن سے",
        ["minutes ago"] = "منٹ پہلے",
        ["just now"] = "ابھی",
        ["Version"] = "ورژن",
    };

    /// <summary>
    /// The sentence for a key: Urdu wins whenever Urdu is chosen, and the key
    /// itself is the English sentence when it is not.
    /// </summary>
    public static string Get(string key)
        => L.Instance.IsUrdu && Urdu.TryGetValue(key, out var urdu) ? urdu
            : !L.Instance.IsUrdu ? key : L.Instance.Get(key);

    /// <summary>
    /// The sentence for a key with its <c>:name</c> markers filled in, eg
    /// <c>DraraRix :version is ready to install</c>. Longest name
    /// first, so <c>:version</c> is never clipped.
    /// </summary>
    public static string T(string key, params (string Name, object? Value)[] args)
    {
        // Get chooses the language as follows. With Urdu chosen and the key in the table, the Urdu
        // text comes back. With Urdu not chosen, the key itself is returned. With Urdu chosen but
        // the key absent, the key goes to L.Instance.Get. The language is chosen before any marker
        // is filled, so the markers replaced below are those in the translated sentence, whose
        // word order may differ from the English.
        var s = Get(key);
        // Longer names go first, so a name that prefixes another cannot break it. Given names v
        // and version, replacing :v first would turn :version into the value followed by ersion.
        // For :done of :total MB with (done, 12) and (total, 40), total (5 letters) is replaced
        // before done (4), giving 12 of 40 MB. A null value becomes an empty string, and a marker
        // with no matching argument stays in the text.
        foreach (var (name, value) in args.OrderByDescending(a => a.Name.Length))
            s = s.Replace(":" + name, value?.ToString() ?? "", StringComparison.Ordinal);
        // Replacement is ordinal and case-sensitive; with no arguments the sentence from Get is
        // returned unchanged.
        return s;
    }
}

/// <summary>
/// <c>{u:UpdT <key>}</c>: a user sentence for the XAML, bound to the
/// locale so the window re-words the moment the user changes language.
/// </summary>
[MarkupExtensionReturnType(typeof(BindingExpression))]
public sealed class UpdTExtension(string key) : MarkupExtension
{
    /// <summary>
    /// Set from the constructor argument so {u:UpdT Some sentence} works positionally, yet still
    /// settable for the named Key= form. It reaches Get as the converter parameter.
    /// </summary>
    public string Key { get; set; } = key;

    /// <summary>SCREAMS the sentence.</summary>
    public bool Upper { get; set; }

    /// <summary>
    /// The binding's source property is Locale on L.Instance, but its value is never used. The
    /// binding serves only as a trigger, so each time it updates, the converter looks the key up
    /// again. Upper is read here once, when the converter is built, so changing it after the markup
    /// is loaded does not affect this binding. Delegating to the Binding's own ProvideValue lets
    /// WPF attach it to the target property as if {Binding} had been written.
    /// </summary>
    public override object ProvideValue(IServiceProvider sp)
        => new System.Windows.Data.Binding("Locale")
        {
            Source = L.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay,
            Converter = new Words(Upper),
            ConverterParameter = Key,
        }.ProvideValue(sp);

    /// <summary>
    /// One converter per markup use, holding that use's Upper flag through its primary constructor.
    /// </summary>
    private sealed class Words(bool upper) : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Ignores the bound Locale value and the target type. The key arrives as the converter
        /// parameter and must be a string, or the cast throws. Uppercasing uses the invariant
        /// culture, and Urdu script has no letter case, so Urdu text passes through unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => upper ? UpdateWords.Get((string)parameter).ToUpperInvariant() : UpdateWords.Get((string)parameter);

        /// <summary>
        /// The binding is OneWay, so nothing is written back. DoNothing tells WPF to leave the
        /// source untouched if this is ever called.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
