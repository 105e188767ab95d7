/*
 * Renders a localized template into a TextBlock by replacing :name placeholders with inlines from
 * supplied factories, which build bold navy runs or badge pills styled from application resources.
 * A factory runs once per occurrence, so a placeholder that repeats gets a separate element each
 * time.
 */
using System.Windows.Documents;
using System.Windows.Media;
using DraraRix.Desktop.Support;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>
/// Localized template text: :placeholders become navy-bold text or badge
/// pills inline. A function per kind builds each inline on demand.
/// </summary>
static partial class BankRich
{
    public static Func<Inline> Bold(string key) => () => {
        var run = new Run(L.Instance.Get(key));
        run.FontWeight = FontWeights.Bold;
        run.Foreground = (Brush)Application.Current.FindResource("Navy900Brush");
        return run;
    };

    public static Func<Inline> Badge(string key, string style) => () => {
        var border = new Border { Style = (Style)Application.Current.FindResource(style) };
        border.Child = new TextBlock { Text = L.Instance.Get(key) };
        border.Margin = new Thickness(0, 2, 0, -4);
        var container = new InlineUIContainer(border);
        container.BaselineAlignment = BaselineAlignment.Center;
        return container;
    };

    public static void Fill(TextBlock target, string template,
        params (string Name, Func<Inline> Make)[] parts)
    {
        target.Inlines.Clear();
        var text = L.Instance.Get(template);
        // Duplicate part names throw here, since ToDictionary rejects repeated keys.
        var lookup = parts.ToDictionary(p => p.Name, p => p.Make);
        int at = 0;
        foreach (Match m in Placeholder().Matches(text))
        {
            // A placeholder with no matching part is skipped, so its text stays in the next
            // literal run; for example, 'Pay :amount by :date' with only amount supplied yields
            // 'Pay ', the amount inline, then ' by :date'.
            if (!lookup.TryGetValue(m.Groups[1].Value, out var make)) continue;
            if (m.Index > at) target.Inlines.Add(new Run(text[at..m.Index]));
            target.Inlines.Add(make());
            at = m.Index + m.Length;
        }
        if (at < text.Length) target.Inlines.Add(new Run(text[at..]));
    }

    [GeneratedRegex(":([a-z_]+)")]
    private static partial Regex Placeholder();
}
