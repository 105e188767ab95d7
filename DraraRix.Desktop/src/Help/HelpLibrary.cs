using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace DraraRix.Desktop.Help;

/// <summary>
/// The help content: articles compiled into the exe as markdown
/// resources, and the screen shots that travel with them.
/// </summary>
public static class HelpLibrary
{
    /// <summary>
    /// Every article the shipped build knows. Parsed once.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<HelpArticle>> Loaded = new(Load);

    /// <summary>
    /// The first read parses every article. Later reads return the same list.
    /// </summary>
    public static IReadOnlyList<HelpArticle> All => Loaded.Value;

    /// <summary>
    /// Slugs are compared exactly, so a slug that differs only in case finds nothing.
    /// </summary>
    public static HelpArticle? Find(string slug)
        => slug is null ? null : All.FirstOrDefault(a => a.Slug == slug);

    /// <summary>
    /// The article a window's Help button opens, or null when nothing the
    /// operator can want is written yet.
    /// </summary>
    public static HelpArticle? ForScreen(string pageKey)
        => pageKey is null ? null
            : All.FirstOrDefault(a => a.Screens.Contains(pageKey, StringComparer.Ordinal));

    /// <summary>
    /// The address of an article on the web.
    /// </summary>
    public static string WebUrl(string slug) => $"https://help.example/docs/{slug}";

    /// <summary>
    /// Whether an Image marker's key was compiled into this exe.
    /// </summary>
    public static bool HasShot(string key) => ShotKeys.Value.Contains(key);

    /// <summary>
    /// This must equal the manifest name the build gives to the markdown files. Any other prefix
    /// makes Load find no articles.
    /// </summary>
    public const string ResourcePrefix = "DraraRix.Desktop.Help.Docs.";

    /// <summary>
    /// Every screen shot this exe compiled in, by key, read once from the
    /// assembly's resources.
    /// </summary>
    private static readonly Lazy<HashSet<string>> ShotKeys = new(() =>
    {
        // Screen shots are WPF resources inside "<assembly>.g.resources", not separate manifest
        // resources. WPF stores their names lower-cased, which is why the paths checked below are
        // lower-case.
        var assembly = typeof(HelpLibrary).Assembly;
        var keys = new HashSet<string>(StringComparer.Ordinal);
        using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources");
        // An exe without WPF resources has no shots, so HasShot is always false.
        if (stream is null) return keys;
        using var reader = new ResourceReader(stream);
        foreach (System.Collections.DictionaryEntry entry in reader)
        {
            // "assets/help/fees.jpg" becomes the key "fees". Names that only start or end right,
            // such as ".png" files or other folders, are skipped.
            if (entry.Key is string name
                && name.StartsWith("assets/help/", StringComparison.Ordinal)
                && name.EndsWith(".jpg", StringComparison.Ordinal))
                keys.Add(name["assets/help/".Length..^".jpg".Length]);
        }
        return keys;
    });

    /// <summary>
    /// The key goes into the path as given. It must name a shot that HasShot reports; otherwise
    /// loading the image fails.
    /// </summary>
    public static Uri ShotUri(string key)
        => new($"pack://application:,,,/DraraRix;component/Assets/Help/{key}.jpg", UriKind.Absolute);

    private static IReadOnlyList<HelpArticle> Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var articles = new List<HelpArticle>();

        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                                 && n.EndsWith(".md", StringComparison.Ordinal)))
        {
            // The stream cannot be null here, because the name comes from the assembly's own
            // resource list.
            using var stream = assembly.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream!);
            // This strips the prefix and ".md". For example,
            // "DraraRix.Desktop.Help.Docs.fees-paying.md" gives the slug "fees-paying".
            var slug = name[ResourcePrefix.Length..^3];
            articles.Add(HelpMarkdown.Parse(slug, reader.ReadToEnd()));
        }

        // Sections in their listed order, then the order the author gave,
        // then by title.
        return articles
            .OrderBy(a => IndexOf(HelpMarkdown.Sections, a.Section) is var i and >= 0 ? i : 99)
            .ThenBy(a => a.Order)
            .ThenBy(a => a.Title, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// This returns -1 when the section is not listed. Load then sorts that article as 99, after
    /// every listed section.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<string> list, string s)
    {
        for (var i = 0; i < list.Count; i++) if (list[i] == s) return i;
        return -1;
    }
}
