/*
 * Loads the biometric page from the service into three observable collections and offers commands
 * that register a machine, switch one on or off, and import a punch file. Each command ignores the
 * request while Busy is set, clears Error, calls the service, reloads the whole page through
 * LoadAsync and then shows the service's message in Status. Service errors go to Error instead.
 * Punch-file text waits in a private field, filled by the file chooser or by UseFile, until
 * ImportAsync sends it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One punching ID the service could not match to a record: the ID, how many punches
/// came in under it and when the last one was.</summary>
public sealed class BiometricUnknownRow(BiometricUnknownPin u)
{
    public string Pin => u.Pin;

    /// <summary>
    /// When Last parses with the invariant culture, it is shown as day and short month name;
    /// otherwise the raw text from the service is shown.
    /// </summary>
    public string Meta => L.T(":n punches · last :date",
        ("n", u.N), ("date", DateTime.TryParse(u.Last, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d.ToString("d MMM", CultureInfo.InvariantCulture) : u.Last));
}

/// <summary>Biometric page – the machines that report here, the latest punches and the IDs with
/// no record; a machine can be registered or switched on and off, and a punch file taken off a
/// machine can be imported.</summary>
public sealed partial class BiometricViewModel(DraraRixApi api) : ObservableObject
{
    public ObservableCollection<BiometricDeviceRow> Devices { get; } = [];
    public ObservableCollection<BiometricPunchRow> Recent { get; } = [];
    public ObservableCollection<BiometricUnknownRow> Unknown { get; } = [];

    [ObservableProperty] private BiometricPage? _data;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;

    // Register – serial number and name
    [ObservableProperty] private string _serialNo = "";
    [ObservableProperty] private string _name = "";

    // Offline import
    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// Text of the punch file waiting to be imported; null means nothing is pending. It is cleared
    /// only after a successful import, so a failed import can be retried with the same file.
    /// </summary>
    string? _content;

    /// <summary>
    /// This stays false until a load has succeeded (Data is null before that), so the empty-state
    /// message never shows before the first result arrives.
    /// </summary>
    public bool NoDevices => Data is not null && Devices.Count == 0;
    public bool NoPunches => Data is not null && Recent.Count == 0;
    public string FileText => FileName ?? L.Instance.Get("No file chosen");

    /// <summary>
    /// FileText is computed from FileName, so its change has to be announced by hand.
    /// </summary>
    partial void OnFileNameChanged(string? value) => OnPropertyChanged(nameof(FileText));

    public string Help
    {
        get
        {
            // With no base address set on the HTTP client, the help text falls back to localhost
            // and port 8100.
            var u = api.Http.BaseAddress;
            return L.T("On the machine: Menu → Comm. → Cloud Server Setting (ADMS). Server address: this campus host’s address (e.g. :host), port :port. Then enrol each person with the same ID you put on their staff record (“Machine ID”).",
                ("host", u?.Host ?? "localhost"), ("port", u?.Port ?? 8100));
        }
    }

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            var p = await api.BiometricAsync();
            Devices.Clear();
            foreach (var s in p.Devices) Devices.Add(new BiometricDeviceRow(s));
            Recent.Clear();
            foreach (var r in p.Recent) Recent.Add(new BiometricPunchRow(r));
            Unknown.Clear();
            foreach (var u in p.Unknown) Unknown.Add(new BiometricUnknownRow(u));
            Data = p;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        // These notifications run after the catch as well, because the computed properties do not
        // follow changes to the collections by themselves. After a failed load, the collections
        // and Data keep their earlier contents.
        OnPropertyChanged(nameof(NoDevices));
        OnPropertyChanged(nameof(NoPunches));
        OnPropertyChanged(nameof(Help));
    }

    [RelayCommand]
    async Task RegisterAsync()
    {
        // Busy keeps the commands from overlapping; the finally block always resets it.
        if (Busy) return;
        Error = null;
        Busy = true;
        try
        {
            // The serial number is trimmed and upper-cased. Both fields are cleared only when the
            // call succeeds, so a rejected entry can be corrected.
            var r = await api.RegisterBiometricAsync(SerialNo.Trim().ToUpperInvariant(), Name.Trim());
            SerialNo = "";
            Name = "";
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    async Task ToggleAsync(BiometricDeviceRow? row)
    {
        if (row is null || Busy) return;
        Error = null;
        Busy = true;
        try
        {
            // Sends the opposite of the state loaded for this row; the following reload shows the
            // service's actual result.
            var r = await api.SetBiometricEnabledAsync(row.Device.Id, !row.Device.Enabled);
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    void ChooseFile()
    {
        var dlg = new OpenFileDialog { Filter = "Punch file|*.dat;*.txt;*.csv|All files|*.*" };
        // ShowDialog returns a nullable bool, so both cancel and null leave the current selection
        // untouched.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The text is read before FileName is set, so a failed read keeps the earlier file and
            // its name together.
            _content = File.ReadAllText(dlg.FileName);
            FileName = Path.GetFileName(dlg.FileName);
        }
        catch (IOException e) { Error = e.Message; }
    }

    /// <summary>Takes a file handed in directly (drag & drop); it is then imported by the same
    /// command as a chosen one.</summary>
    public void UseFile(string name, string content)
    {
        _content = content;
        FileName = name;
    }

    [RelayCommand]
    public async Task ImportAsync()
    {
        if (Busy) return;
        if (_content is null)
        {
            // When nothing is pending, the chooser opens first. A cancelled or failed pick ends
            // the command before Busy is ever set.
            ChooseFile();
            if (_content is null) return;
        }
        Error = null;
        Busy = true;
        try
        {
            var r = await api.ImportPunchesAsync(_content);
            _content = null;
            FileName = null;
            await LoadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }
}
