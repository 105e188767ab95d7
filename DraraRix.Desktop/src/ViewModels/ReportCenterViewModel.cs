/*
 * Loads the report catalog and saved views from the API into observable collections, filters them
 * by a search query, and sends a chosen report, preset or saved view to a desktop page through the
 * shell. Go is the single navigation point for all three open commands. It maps a route string to
 * a page resolved from the service provider, applies the preset or parameters, and shows the page.
 * Unknown routes set a notice instead. ReportText holds the shared helpers for period labels,
 * percentages, numbers, invariant ISO dates, frozen brushes and CSV saving.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class ReportCenterViewModel : ObservableObject, IPage
{
 private readonly DraraRixApi api;
 private readonly IServiceProvider services;

 public ReportCenterViewModel(DraraRixApi api, IServiceProvider services)
 {
  this.api = api;
  this.services = services;
  Families = new ObservableCollection<ReportCenterFamily>();
  Views = new ObservableCollection<SavedViewChip>();
 }

 public string Key => "reports";
 public string Title => "Report Center";
 public string Subtitle => "Every report opens populated for this campus and session. Filters are available after opening.";

 [ObservableProperty] private string _query = "";
 [ObservableProperty] private string? _error;
 [ObservableProperty] private string? _notice;

 public ObservableCollection<ReportCenterFamily> Families { get; }
 public ObservableCollection<SavedViewChip> Views { get; }

 public async Task LoadAsync()
 {
  Error = null;
  try
  {
   // Both collections are cleared only after this request succeeds, so a failed reload leaves the
   // previous catalog and views on screen.
   var center = await api.ReportCenterAsync();
   Families.Clear();
   foreach (var family in center.Catalog) Families.Add(new ReportCenterFamily(family));
   Views.Clear();
   foreach (var view in center.Views) Views.Add(new SavedViewChip(view));
   // Reapplies the current filter to the newly built items, because the generated setter does not
   // call this handler when Query keeps its value.
   OnQueryChanged(Query);
  }
  catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
 }

 private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

 partial void OnQueryChanged(string value)
 {
  // A family stays visible while at least one of its reports matches. For example, a family whose
  // three reports all fail the query is hidden, along with its reports.
  var q = value.Trim();
  foreach (var family in Families)
  {
   foreach (var r in family.Reports) r.Visible = r.Matches(q);
   family.Visible = family.Reports.Any(r => r.Visible);
  }
 }

 [RelayCommand]
 private Task OpenAsync(ReportCenterItem item)
  => item.Available ? Go(item.R.Route, new Dictionary<string, string> { ["preset"] = item.R.Presets.FirstOrDefault()?.Key ?? "" }) : Task.CompletedTask;

 [RelayCommand]
 private Task OpenPresetAsync(ReportCenterPreset p)
  => Go(p.Report.Route, new Dictionary<string, string> { ["preset"] = p.Key });

 [RelayCommand]
 private Task OpenViewAsync(SavedViewChip v) => Go(v.V.Route, v.V.Params);

 [RelayCommand]
 private async Task DeleteViewAsync(SavedViewChip v)
 {
  Error = null;
  // The chip is removed locally only after the API delete succeeds; on failure it stays and the
  // error text is shown.
  try { await api.DeleteViewAsync(v.V.Id); Views.Remove(v); }
  catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
 }

 public async Task Go(string route, IReadOnlyDictionary<string, string> p)
 {
  // A missing or empty preset becomes null. For example, dues opened with preset "" falls back to
  // "this_month".
  var preset = p.GetValueOrDefault("preset") is { Length: > 0 } ps ? ps : null;

  // Resolves the page of type T and sets its period from the preset or the fallback plus the
  // optional from and to parameters, which may be null. Only then is the page shown.
  async Task period<T>(string fallback) where T : ReportPeriodPage
  {
   var page = services.GetRequiredService<T>();
   page.UsePeriod(preset ?? fallback, p.GetValueOrDefault("from"), p.GetValueOrDefault("to"));
   await Shell.ShowAsync(page);
  }

  switch (route)
  {
   case "app.reports.collection":   await period<CollectionReportViewModel>("today"); break;
   case "app.reports.entries":      await period<CollectionEntriesViewModel>("today"); break;
   case "app.reports.dues":         await period<DuesReportViewModel>("this_month"); break;
   case "app.reports.compare":      await period<CampusComparisonViewModel>("this_month"); break;
   case "app.reports.cashier":      await period<CashierClosingViewModel>("today"); break;
   case "app.reports.defaulters": {
    var page = services.GetRequiredService<DefaultersViewModel>();
    // True for preset "family" or a family parameter of "1" or "true"; any other value gives
    // false.
    page.ByFamily = preset == "family" || p.GetValueOrDefault("family") is "1" or "true";
    // AsOf is set only when as_of parses as a date; otherwise the page keeps its current value.
    if (ReportText.Date(p.GetValueOrDefault("as_of")) is { } d)
     page.AsOf = d.ToDateTime(TimeOnly.MinValue);
    await Shell.ShowAsync(page);
    break;
   }
   case "app.reports.challans": {
    var page = services.GetRequiredService<ChallansReportViewModel>();
    await Shell.ShowAsync(page);
    // The preset runs through the page's own command after the page is shown. Only
    // "previous_month" is handled; other presets leave the page's default.
    if (preset == "previous_month") await page.PickPresetCommand.ExecuteAsync("previous_month");
    break;
   }
   case "app.reports.subjects": {
    var page = services.GetRequiredService<SubjectAnalysisViewModel>();
    page.ExamId = p.GetValueOrDefault("exam");
    await Shell.ShowAsync(page);
    break;
   }
   case "app.reports.teachers": {
    var page = services.GetRequiredService<TeacherLoadViewModel>();
    // Week becomes null when the parameter is missing or does not parse.
    page.Week = ReportText.Date(p.GetValueOrDefault("week"));
    await Shell.ShowAsync(page);
    break;
   }
   case "app.reports.attendance":
    await Shell.ShowAsync(services.GetRequiredService<SessionAttendanceViewModel>());
    break;
   // The report's own page is elsewhere — open it where its filters live.
   case "app.exams":            await Shell.OpenAsync("exams"); break;
   case "app.attendance.today": await Shell.OpenAsync("attendance-today"); break;
   case "app.students":         await Shell.OpenAsync("students"); break;
   default:
    // Only this branch sets Notice, and nothing here clears it.
    Notice = L.Instance.Get("This report opens on the web for now.");
    break;
  }
 }
}

/// <summary>A saved navigation view: a filtered screen, distinct from a saved row.</summary>
public sealed record SavedViewChip(SavedView V)
{
 public string Kind => "· " + L.Instance.Get(V.Kind);
 /// <summary>Named for its target, not the bare label "Remove" — many chips, one voice.</summary>
 public string RemoveTip => L.T("Remove :name", ("name", V.Name));
}

public sealed record ReportPill(string Key, string Text, bool Selected);

public static class ReportText
{
 /// <summary>
 /// Maps preset keys to English labels. The keys are the same strings Go passes as fallbacks, such
 /// as "today" and "this_month".
 /// </summary>
 public static readonly IReadOnlyDictionary<string, string> PresetLabels = new Dictionary<string, string>
 {
  ["today"] = "Today", ["yesterday"] = "Yesterday", ["this_week"] = "This week",
  ["this_month"] = "This month", ["previous_month"] = "Previous month",
  ["this_year"] = "This year (calendar)", ["session"] = "Academic session", ["custom"] = "Custom range",
 };

 /// <summary>"Session 2025-2026 · 2025-08-15 → 2026-08-14" — headline, then the window.</summary>
 public static string Period(string label)
 {
  // Splits at most once, so any later " · " stays in the window part. "Session " is eight
  // characters, so "Session 2025-2026" yields the name "2025-2026". A label without the separator
  // returns the head alone.
  var parts = label.Split(" · ", 2);
  var head = parts[0].StartsWith("Session ", StringComparison.Ordinal)
   ? L.T("Session :name", ("name", parts[0][8..]))
   : L.Instance.Get(parts[0]);
  return parts.Length == 1 ? head : $"{head} · {parts[1]}";
 }

 /// <summary>"94.2%" — one decimal, matching the API's own `%` fields.</summary>
 public static string Pct(double? v) => v is { } x ? x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—";

 /// <summary>Whole amount with thousands separators — no currency sign.</summary>
 public static string N(int n) => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Keeps up to two decimals, so 1234.5 becomes "1,234.5" and 1234.0 becomes "1,234".
 /// </summary>
 public static string N(double v) => v.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);

 /// <summary>The API's ISO `YYYY-MM-DD` string as a date, whichever culture the PC runs.</summary>
 public static DateOnly? Date(string? ymd)
  => DateOnly.TryParse(ymd, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

 /// <summary>The one date place — formatted in the UI culture. Falls back verbatim on anything unparsed.</summary>
 public static string Date(string? ymd, string format)
  => Date(ymd) is { } d ? d.ToString(format, L.Instance.Culture) : ymd ?? "";

 public static System.Windows.Media.SolidColorBrush Brush(string hex)
 {
  var b = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
  // Freezing makes the brush unmodifiable and usable from any thread.
  b.Freeze();
  return b;
 }

 public static async Task SaveCsvAsync(string fileName, Func<Task<byte[]>> fetch)
 {
  var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = "CSV|*.csv" };
  // A cancelled dialog returns before fetch runs, so nothing is downloaded.
  if (dialog.ShowDialog() != true) return;
  var path = dialog.FileName;
  // The download starts only after a path is chosen. If fetch throws, the exception propagates and
  // no file is written; an existing file at the path is overwritten.
  var bytes = await fetch();
  await File.WriteAllBytesAsync(path, bytes);
 }
}
