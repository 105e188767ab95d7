using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Help;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One guide in the help window's list.
/// </summary>
public sealed partial class HelpGuideRow : ObservableObject
{
    [ObservableProperty]
    private bool _selected;

    public HelpGuideRow(HelpArticle article)
    {
        Article = article;
    }

    public HelpArticle Article { get; }

    /// <summary>The guide's title in the current language.</summary>
    public string Title => L.Instance.Get(Article.Title);

    /// <summary>The guide's description, with its cross-references turned into in-app links.</summary>
    public string Description => HelpMarkdown.Fill(L.Instance.Get(Article.Description));

    /// <summary>"5 steps", or nothing for a guide that sets out no path.</summary>
    public string StepsText => Article.StepCount > 0
        ? L.T(":count steps", ("count", Article.StepCount))
        : string.Empty;

    /// <summary>
    /// Call this after a language switch. These three properties read the current language on every
    /// access, so the UI has to be told to read them again.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1030:Use events where appropriate", Justification = "MVVM: paired UI notifications raised on demand.")]
    internal void OnLanguage()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(StepsText));
    }
}

/// <summary>
/// One of the help window's sections: a heading over its guides.
/// </summary>
public sealed record HelpSection(string Name, IReadOnlyList<HelpGuideRow> Guides)
{
    /// <summary>
    /// The heading is uppercased after translation, with invariant rules, so the result does not
    /// depend on the UI culture's casing.
    /// </summary>
    public string Text => L.Instance.Get(Name).ToUpperInvariant();

    public string Label => L.Instance.Get(Name);

    public string Icon => IconFor(Name);

    /// <summary>The icon each section's heading carries.</summary>
    public static string IconFor(string section) => section switch
    {
        "Getting started" => "rocket-launch",
        "Computers & licence" => "desktop-tower",
        "Daily work" => "calendar-check",
        "Data & sync" => "arrows-clockwise",
        "Account" => "user-circle",
        _ => "book-open-text",
    };
}
