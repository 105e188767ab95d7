using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Formatting and opening shared by the accounts screens (the books, the statement, the assets).</summary>
internal static class AccountsFormat
{
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>An amount without the currency prefix: "1,500".</summary>
    public static string N(decimal v) => SvcText.N(v);

    /// <summary>An amount with it: "Rs 1,500".</summary>
    public static string Rs(decimal v) => SvcText.Rs(v);

    /// <summary>Whole rupees, for the asset register: 1,499.60 reads "1,500".</summary>
    public static string W(decimal v) => Math.Round(v, MidpointRounding.AwayFromZero).ToString("#,0", En);

    /// <summary>A server day ("yyyy-MM-dd", or a month "yyyy-MM") in the given pattern; anything else as it came.</summary>
    public static string D(string? ymd, string pattern) =>
        DateTime.TryParseExact(ymd ?? "", ["yyyy-MM-dd", "yyyy-MM"], En, DateTimeStyles.None, out var d)
            ? d.ToString(pattern, L.Instance.Culture) : ymd ?? "";

    /// <summary>A day in the server's format.</summary>
    public static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", En);

    /// <summary>A server day read back; null when it is not one.</summary>
    public static DateTime? Parse(string? ymd) =>
        DateTime.TryParseExact(ymd ?? "", "yyyy-MM-dd", En, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>A typed amount as the server reads it: "Rs 1,500.50" becomes "1500.5"; what is no number goes as typed.</summary>
    public static string Amount(string? typed)
    {
        var text = (typed ?? "").Replace("Rs", "", StringComparison.OrdinalIgnoreCase).Replace(",", "").Trim();
        return decimal.TryParse(text, NumberStyles.Number, En, out var v) ? v.ToString("0.##", En) : text;
    }

    /// <summary>Opens a printed accounts document in the document window over the main window.</summary>
    public static Task<DocumentWindow> OpenDocumentAsync(DocumentPrinter printer, AccountsDocumentPrinted printed) =>
        DocumentWindow.OpenAsync(Application.Current?.MainWindow, printer, printed.Document.Id);

    /// <summary>Opens a voucher's bill photo or PDF with whatever this computer opens such files with.</summary>
    public static void OpenBill(byte[] bytes, string voucherNo)
    {
        var ext = bytes is [0x25, 0x50, 0x44, 0x46, ..] ? ".pdf"
            : bytes is [0x89, 0x50, 0x4E, 0x47, ..] ? ".png"
            : bytes is [0x52, 0x49, 0x46, 0x46, ..] ? ".webp" : ".jpg";
        var name = string.Concat(voucherNo.Split(Path.GetInvalidFileNameChars()));
        var path = Path.Combine(Path.GetTempPath(), $"DraraRix bill {name}{ext}");
        File.WriteAllBytes(path, bytes);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

/// <summary>A filter or date-range chip: its label, the value it applies and an optional count.</summary>
public sealed partial class AccountsPreset(string label, string value, string? count = null) : ObservableObject
{
    public string Label { get; } = label;
    public string Text => L.Instance.Get(Label);
    public string Value { get; } = value;
    public string? Count { get; } = count;
    [ObservableProperty] public partial bool Selected { get; set; }
}

/// <summary>A financial year (July to June) in the year picker; <see cref="Fy"/> is the year it ends.</summary>
public sealed record AccountsYear(int Fy)
{
    public string Text => $"{Fy - 1}–{Fy % 100:00}";
    public override string ToString() => Text;
}

/// <summary>A line of the cash or bank book; <see cref="SameDay"/> when it shares the date of the line above.</summary>
public sealed record BookLineItem(BookLine Line, bool SameDay)
{
    public string DateText => SameDay ? "" : AccountsFormat.D(Line.Date, "d MMM");
    public string InText => Line.In is { } v ? AccountsFormat.N(v) : "";
    public string OutText => Line.Out is { } v ? AccountsFormat.N(v) : "";
    public string BalanceText => AccountsFormat.N(Line.Balance);
}

/// <summary>A line of the income statement: name, count, share of income and amount, as shown.</summary>
public sealed record StatementItem(string Name, string Count, string Share, string Amount);

/// <summary>A campus's (or all campuses') surplus card on the consolidated statement.</summary>
public sealed record CampusFigure(string Label, string Figure, string Summary, bool Total, bool Negative);

/// <summary>A row of the consolidated statement: its kind (section, empty, line, total, surplus, deposits), label and cells.</summary>
public sealed record ConsolidatedRow(string Kind, string Label, IReadOnlyList<ConsolidatedCell> Cells);

/// <summary>One campus's (or the total's) figure in a consolidated row.</summary>
public sealed record ConsolidatedCell(string Text, bool Negative, bool Strong);
