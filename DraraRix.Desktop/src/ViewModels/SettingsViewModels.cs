using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public static class SettingsNav
{
    /// <summary>
    /// Whether a key opens a mode of the settings hub rather than a page of its own.
    /// </summary>
    public static bool IsHubMode(string key) => key is "settings" or "hub" or "subjects" or "calendar" or "campuses";

    public static async Task GoAsync(ShellViewModel shell, string key)
    {
        // Hub keys stay on the open settings page when there is one and avoid rebuilding it.
        if (IsHubMode(key))
        {
            // "settings" and "hub" both lead to the hub overview, and other hub keys keep their
            // own names.
            var mode = key is "settings" or "hub" ? "hub" : key;
            if (shell.Page is AllSettingsViewModel settings)
            {
                await settings.ShowModeAsync(mode);
                return;
            }
            // Stored before opening, so the new settings page can pick up the mode when it loads.
            AllSettingsViewModel.NextMode = mode;
            await shell.OpenAsync("settings");
            return;
        }
        await shell.OpenAsync(key);
    }

    public static readonly (string Key, string Label, string Glyph)[] Tabs =
    [
        ("users", "Users & roles", "users-four"),
        ("classes", "Classes & sections", "chalkboard"),
        ("subjects", "Subjects & rooms", "books"),
        ("fees-settings", "Fees & banks", "coins"),
        ("calendar", "Sessions & holidays", "calendar-blank"),
        ("campuses", "Campuses", "buildings"),
        ("documents", "Documents & branding", "paint-brush-household"),
    ];

    /// <summary>The web edits are where they always were. Opening a URL is not an error.</summary>
    public static void OpenOnline(string baseUrl, string path)
    {
        // A blank base URL does nothing at all.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return;
        }
        try
        {
            // Shell execute lets the system hand the URL to the default browser.
            Process.Start(new ProcessStartInfo(baseUrl.TrimEnd('/') + path) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}

public static class SettingsWords
{
    public static string Get(string key) => L.Instance.Get(key);

    /// <summary>:letters are replaced longest-first, so :term never leaves part of itself behind when :t is asked for.</summary>
    public static string T(string key, params (string Name, object? Value)[] args)
    {
        var s = Get(key);
        // With a name and its prefix, such as "term" and "t", the longer one goes first so the
        // shorter one cannot split it.
        foreach (var (name, value) in args.OrderByDescending(a => a.Name.Length))
        {
            // A null value is replaced with an empty string.
            s = s.Replace(":" + name, value?.ToString() ?? "", StringComparison.Ordinal);
        }
        return s;
    }
}

public sealed record SetupOption(string Key, string Text);

/// <summary>One step, with its number and whether it has somewhere to go.</summary>
public sealed class SetupStepRow(SetupStep s, int index, bool next)
{
    public SetupStep S { get; } = s;
    public string Number => index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string Title => L.Instance.Get(S.Title);
    public string Detail => L.Error(S.Detail, S.Template, S.Args);

    /// <summary>
    /// Steps that are done, have no route, or have the key "section" or "bank" offer no link.
    /// </summary>
    public bool CanGo => !S.Done && S.Route != null && S.Key is not "section" and not "bank";

    public bool Next => next;
}
