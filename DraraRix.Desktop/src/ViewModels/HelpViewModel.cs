using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Help;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The help centre: the same guides the website has at /docs, readable here, offline.
/// Opened by the ribbon's Help button, or from any screen straight to its guide.
/// </summary>
public sealed partial class HelpViewModel : ObservableObject, IPage
{
    private readonly ShellViewModel _shell;
    private readonly List<HelpGuideRow> _rows;

    /// <summary>
    /// Builds the guide list and follows culture changes, which bindings do not notice
    /// on their own.
    /// </summary>
    /// <param name="shell">Holds the navigation items a guide's screens are opened through.</param>
    public HelpViewModel(ShellViewModel shell)
    {
        _shell = shell;
        // One row per guide, built once. Filtering only regroups these same row objects, so their
        // Selected flags survive a search.
        _rows = [.. HelpLibrary.All.Select(a => new HelpGuideRow(a))];
        // Culture changes re-derive every localised string here. The handler is attached to the
        // shared L.Instance for as long as that object lives.
        L.Instance.PropertyChanged += (_, _) => Refresh();
        Filter();
        // Show(null) falls back to the first guide in the library, so the window never opens with
        // an empty article pane.
        Show(null);
    }

    public string Key => "help";

    public string Title => "Help & guide";

    public string Subtitle => "Step-by-step guides for every part of DraraRix, the same as the help centre on helpcentre.example";

    /// <summary>
    /// The left list, grouped by section and filtered by Query.
    /// </summary>
    public ObservableCollection<HelpSection> Sections { get; } = [];

    public Task LoadAsync() => Task.CompletedTask;

    [ObservableProperty]
    private string _query = "";

    [ObservableProperty]
    private HelpArticle? _article;

    /// <summary>
    /// Bumped on every culture change: the guide body is plain text by the time it
    /// reaches the window, so it has to be rebuilt rather than rebound, and one
    /// counter is what every one of its bindings can hang off.
    /// </summary>
    [ObservableProperty]
    private int _version;

    /// <summary>
    /// This counts the guides currently shown after filtering, not the whole library.
    /// </summary>
    public int Found => Sections.Sum(s => s.Guides.Count);

    public bool NothingFound => Found == 0;

    public string FoundText => L.T(Found == 1 ? ":count guide" : ":count guides", ("count", Found));

    public string ArticleTitle => Article is null ? "" : L.Instance.Get(Article.Title);

    public string ArticleDescription => Article is null ? "" : HelpMarkdown.Fill(L.Instance.Get(Article.Description));

    public string ArticleSection => Article is null ? "" : L.Instance.Get(Article.Section);

    public string ArticleIcon => HelpSection.IconFor(Article?.Section ?? "");

    /// <summary>
    /// The first of the guide's screens that the shell's menu has an item for, matched
    /// on the item's Key; null when the guide names none of them.
    /// </summary>
    public NavItem? Screen => Article?.Screens
        .Select(k => _shell.MenuItems.FirstOrDefault(i => i.Key == k))
        .FirstOrDefault(n => n is not null);

    public bool HasScreen => Screen is not null;

    public string ScreenText => Screen is null ? "" : L.T("Open :screen", ("screen", Screen.Text));

    /// <summary>
    /// The two ways in: the ribbon's Help button opens the index; any screen's own
    /// menu opens straight to its guide.
    /// </summary>
    public void Show(string? slug)
        => Article = HelpLibrary.Find(slug) ?? HelpLibrary.All.FirstOrDefault();

    [RelayCommand]
    private void Select(HelpGuideRow? row)
    {
        if (row is not null) Article = row.Article;
    }

    [RelayCommand]
    private Task OpenScreenAsync()
        => Screen is null ? Task.CompletedTask : _shell.GoAsync(Screen);

    /// <summary>
    /// The same guide, on the website.
    /// </summary>
    [RelayCommand]
    private void OpenOnline()
    {
        if (Article is not null) Browse(HelpLibrary.WebUrl(Article.Slug));
    }

    /// <summary>
    /// A link clicked in a guide: a link to another guide opens that guide here,
    /// anything else goes to the browser.
    /// </summary>
    public void Follow(string url)
    {
        if (url.StartsWith("/docs/", StringComparison.Ordinal))
        {
            // "/docs/slug/" is reduced to "slug". A slug the library doesn't know falls through to
            // the browser instead.
            if (HelpLibrary.Find(url["/docs/".Length..].TrimEnd('/')) is { } a) { Article = a; return; }
        }

        // Site-relative links are made absolute against the help site.
        Browse(url.StartsWith('/') ? $"https://helpcentre.example{url}" : url);
    }

    private static void Browse(string url)
    {
        // Only http and https are handed to the shell. Any other scheme is silently ignored.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;

        // A browser that cannot be started is a dead link, not a crashed app.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private void Filter()
    {
        // Splitting on spaces drops empty pieces. A blank or all-space query therefore means no
        // filter, and every guide is shown.
        string[] words = Query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        Sections.Clear();
        foreach (IGrouping<string, HelpGuideRow> g in
            _rows.Where(r => words.Length == 0 || Matches(r.Article, words)).GroupBy(r => r.Article.Section))
        {
            Sections.Add(new(g.Key, g.ToList()));
        }

        OnPropertyChanged(nameof(Found));
        OnPropertyChanged(nameof(NothingFound));
        OnPropertyChanged(nameof(FoundText));

        // Searching away from the guide that is open is usually a way of finding
        // the next one, so the first match is shown rather than the query being lost.
        if (words.Length != 0 && Sections.FirstOrDefault()?.Guides.FirstOrDefault() is { } first
            && !Sections.SelectMany(s => s.Guides).Any(g => g.Article == Article))
        {
            Article = first.Article;
        }
    }

    /// <summary>
    /// What the search matches against: every translatable string in an article, both
    /// in the language that is shown and in its raw English, so that typing the English
    /// name of a guide in a translated window still finds it. Cached per article and per
    /// locale rather than rebuilt on every keystroke.
    /// </summary>
    public static bool Matches(HelpArticle a, IReadOnlyList<string> words)
    {
        // The key pairs slug with locale, so a language switch builds a fresh haystack instead of
        // reusing the old one. The cache is static and shared by every instance, and it only
        // grows.
        string key = a.Slug + "|" + L.Instance.Locale;
        if (!Haystacks.TryGetValue(key, out string? h))
        {
            h = string.Join('\n', HelpMarkdown.TranslatableTexts(a).SelectMany(
                t => new[] { HelpMarkdown.Plain(t), HelpMarkdown.Plain(L.Instance.Get(t)) }));
            Haystacks[key] = h;
        }

        // Every word must appear, in any order, case-insensitively. Words are matched as
        // substrings, not whole words.
        return words.All(w => h.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The section titles, rows and guide the window is showing, all re-derived for the
    /// language that is now active.
    /// </summary>
    private void Refresh()
    {
        // Filter runs first so the section titles are rebuilt in the new language. The article
        // properties and the rows then follow, and Version is bumped last.
        Filter();
        OnArticleChanged(Article);
        foreach (HelpGuideRow r in _rows) r.OnLanguage();
        Version++;
    }

    partial void OnQueryChanged(string value) => Filter();

    partial void OnArticleChanged(HelpArticle? value)
    {
        // Exactly one row is marked selected, or none when the article is null or not in the list.
        foreach (HelpGuideRow r in _rows) r.Selected = r.Article == value;

        OnPropertyChanged(nameof(ArticleTitle));
        OnPropertyChanged(nameof(ArticleDescription));
        OnPropertyChanged(nameof(ArticleSection));
        OnPropertyChanged(nameof(ArticleIcon));
        OnPropertyChanged(nameof(Screen));
        OnPropertyChanged(nameof(HasScreen));
        OnPropertyChanged(nameof(ScreenText));
    }

    private static readonly Dictionary<string, string> Haystacks = [];
}

/// <summary>
/// One visible backlog item on the home page, built from the server's own BriefingAlert.
/// </summary>
public sealed class HomeAlert
{
    public HomeAlert(BriefingAlert a) => A = a;

    public BriefingAlert A { get; }

    /// <summary>
    /// The "ph-" prefix is stripped, so both "ph-bell" and "bell" become "bell".
    /// </summary>
    public string Icon => A.Icon.StartsWith("ph-", StringComparison.Ordinal) ? A.Icon[3..] : A.Icon;

    public ReportTone Tone => ReportTone.Of(A.Tone);

    public string Title => L.Error(A.Title, A.Template, A.Args);

    public string Detail => L.Instance.Get(A.Detail);
}

public sealed class HomeBar
{
    public const double ChartHeight = 176;
    private static readonly Brush Today = ReportText.Brush("#F5A623");
    private static readonly Brush Weekend = ReportText.Brush("#BFD3E5");
    private static readonly Brush Day = ReportText.Brush("#173C60");

    private readonly BriefingDay _d;
    private readonly double _max;
    private readonly bool _today;

    public HomeBar(BriefingDay d, double max, bool today) { _d = d; _max = max; _today = today; }

    /// <summary>
    /// A day with a collection is drawn at least 2% of the chart high, so it never
    /// shrinks to a sliver; a day without one gets a 1% stub.
    /// </summary>
    public double Height => _d.Net > 0 ? Math.Max(2, Math.Round((double)_d.Net * 100 / _max)) * ChartHeight / 100 : 1.76;

    public Brush Fill => _today ? Today : _d.Weekend ? Weekend : Day;

    public string Tip => ReportText.Date(_d.Date, "ddd dd MMM") + "\n" + Pkr.Format(_d.Net);
}

public sealed class HomeStrengthRow
{
    private readonly ClassStrengthRow _r;
    private readonly int _max;

    public HomeStrengthRow(ClassStrengthRow r, int max) { _r = r; _max = max; }

    public string Name => _r.Name;

    public int N => _r.N;

    /// <summary>
    /// The bars are sized as a share of the biggest class, so a 40-student class and
    /// a 10-student one do not both read as full-width.
    /// </summary>
    public GridLength GirlsW => new((double)_r.Girls / _max, GridUnitType.Star);

    public GridLength BoysW => new((double)(_r.N - _r.Girls) / _max, GridUnitType.Star);

    /// <summary>
    /// Clamped at zero, so a class larger than max cannot give a negative width.
    /// </summary>
    public GridLength RestW => new(Math.Max(0, 1 - (double)_r.N / _max), GridUnitType.Star);

    public string Tip => L.T(":girls girls · :boys boys",
        ("girls", _r.Girls), ("boys", _r.N - _r.Girls));
}

public sealed class HomeActivity
{
    public HomeActivity(BriefingActivity e) => E = e;

    public BriefingActivity E { get; }

    public string Icon => E.Icon.StartsWith("ph-", StringComparison.Ordinal) ? E.Icon[3..] : E.Icon;

    public ReportTone Tone => ReportTone.Of(E.Tone);

    public string Title => L.Instance.Get(E.Title);

    /// <summary>
    /// The separator is added only when there is detail text, so an empty detail leaves no dangling
    /// dot.
    /// </summary>
    public string Detail => E.Detail is { Length: > 0 } ? $" · {E.Detail}" : "";

    public bool CanOpen => E.StudentId is not null;

    /// <summary>
    /// "Today/Yesterday time", or the date and time, in UTC+5, preceded by who did it.
    /// </summary>
    public string When
    {
        get
        {
            // A fixed offset of +5 hours is used, with no daylight-saving rule. "Today" and
            // "Yesterday" are judged on that clock, not the machine's.
            DateTimeOffset t = E.At.ToOffset(Pk);
            DateTime today = DateTimeOffset.UtcNow.ToOffset(Pk).Date;
            // The time is wrapped in Unicode left-to-right isolate marks, so "hh:mm tt" keeps its
            // order when dropped into right-to-left text.
            string time = "\u2066" + t.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture) + "\u2069";
            string day = t.Date == today ? L.T("Today :time", ("time", time))
                : t.Date == today.AddDays(-1) ? L.T("Yesterday :time", ("time", time))
                : t.ToString("dd MMM, hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

            return (string.IsNullOrEmpty(E.By) ? "" : E.By + " · ") + day;
        }
    }

    private static readonly TimeSpan Pk = TimeSpan.FromHours(5);
}

/// <summary>
/// One pie segment, already projected to its geometry.
/// </summary>
public sealed record HomeArc(Geometry Shape, Brush Stroke);

public sealed record HomeLegend(string Label, string Count, Brush Dot);
