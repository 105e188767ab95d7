using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Client.Discovery;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Update.Roles;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// What this computer is — main computer of a campus, a computer on its own, or a counter computer
/// that works with the main computer. Here the user can see the current role, what each role means,
/// and change it.
/// </summary>
public sealed partial class ThisComputerViewModel(DraraRixApi api, RoleEnvironment env, Lazy<ShellViewModel> shell)
    : ObservableObject, IPage
{
    public string Key => "this-computer";
    public string Title => "This computer";
    public string Subtitle => "How this computer uses DraraRix, and how counter computers find the main computer";

    /// <summary>The recorded answer for this computer: <c>null</c> if none recorded here.</summary>
    [ObservableProperty] private ComputerRoleInfo? _info;

    [ObservableProperty] private string? _error;

    /// <summary>True if the server on this computer holds school records; <c>null</c> if unknown.</summary>
    public bool? HoldsSchool { get; private set; }

    /// <summary>The school's name, if known; <c>null</c> if none.</summary>
    public string? School { get; private set; }

    /// <summary>The change choices available — every role but the current one.</summary>
    public ObservableCollection<RoleOption> Options { get; } = new();

    /// <summary>Where this computer's role stands, for the header.</summary>
    public string RoleText => L.Instance.Get(Info?.Role switch
    {
        ComputerRole.Host => "Main computer (campus host)",
        ComputerRole.Single => "Single computer",
        ComputerRole.Counter => "Counter computer",
        _ => "Not chosen yet",
    });

    /// <summary>What the current role means for this computer, in plain language.</summary>
    public string RoleLine => L.Instance.Get(Info?.Role switch
    {
        ComputerRole.Host => "The school’s database and the campus server run here; counter computers and phones on the school network connect to it.",
        ComputerRole.Single => "The school’s database and the campus server run here, for this computer only.",
        ComputerRole.Counter => "A counter computer: it works with the main computer over the school network and keeps no school records.",
        _ => "This computer has no role yet.",
    });

    public bool IsHost => Info?.Role == ComputerRole.Host;
    public bool IsCounter => Info?.Role == ComputerRole.Counter;

    /// <summary>The address of the server this session is talking to.</summary>
    public string Server => api.Http.BaseAddress?.ToString() ?? "";

    /// <summary>This computer's network name.</summary>
    public string MachineName => Environment.MachineName;

    /// <summary>The network addresses counter computers can reach this one at: the machine name and
    /// every private network address this computer has.</summary>
    public string Addresses
    {
        get
        {
            // The port is shown only when this session reaches a server on this machine on a port
            // other than 8100. For a loopback base address on port 8123 each address gets ":8123",
            // and on 8100 or a remote server none is added.
            var port = api.Http.BaseAddress is { IsLoopback: true } uri && uri.Port != 8100 ? ":" + uri.Port : "";
            // Only private IPv4 addresses are listed. Distinct drops an address that appears on
            // more than one local network entry.
            var nets = LanDiscovery.LocalNetworks().Select(n => n.Address).Where(IsPrivate)
                .Select(a => a + port).Distinct();
            // The machine name always comes first, so the text is never empty even when no private
            // address is found.
            return string.Join("   ·   ", new[] { Environment.MachineName + port }.Concat(nets));
        }
    }

    /// <summary>
    /// These properties are computed from Info and have no change notice of their own, so the view
    /// learns of them here.
    /// </summary>
    partial void OnInfoChanged(ComputerRoleInfo? value)
    {
        OnPropertyChanged(nameof(RoleText));
        OnPropertyChanged(nameof(RoleLine));
        OnPropertyChanged(nameof(IsHost));
        OnPropertyChanged(nameof(IsCounter));
    }

    public async Task LoadAsync()
    {
        Info = env.Store.Read();
        // This is reset before each load so that an answer from an earlier load is not reused.
        HoldsSchool = null;
        // An empty school name from the shell is treated as unknown.
        School = shell.Value.School is { Length: > 0 } s ? s : null;
        // Only a computer that runs the server itself, reached over this machine, is asked whether it holds school records.
        if (Info is not null && ComputerRoles.RunsServer(Info.Role) && api.Http.BaseAddress is { IsLoopback: true })
        {
            try
            {
                var hello = await api.HelloAsync();
                // A server that still needs setup is taken to hold no school records.
                HoldsSchool = !hello.NeedsSetup;
                School = hello.School ?? School;          // keeps the known name when the server reports none
            }
            catch (Exception)
            {
                HoldsSchool = null;                       // unknown
            }
        }
        // The options depend on HoldsSchool and School, so they are rebuilt only after both are
        // settled.
        Build();

        // Re-localise the labels when the language changes.
        L.Instance.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(RoleText)); OnPropertyChanged(nameof(RoleLine)); Build(); };
    }

    private void Build()
    {
        // With no recorded role, no change is offered.
        Options.Clear();
        if (Info is null) return;
        var from = Info.Role;
        void Add(ComputerRole to, string title, string text, string action, string icon) =>
            Options.Add(new(to, title, text, action, icon, RoleRules.Check(from, to, HoldsSchool, School), ChangeAsync));

        if (from != ComputerRole.Host)
            Add(ComputerRole.Host, "The main computer",
                "The school’s database lives here; counter computers and phones connect to it. A database already on this computer is kept.",
                "Make this the main computer", "hard-drives");
        if (from != ComputerRole.Single)
            Add(ComputerRole.Single, "A single computer",
                "Everything on this computer only; no other computer or phone connects.",
                "Make this a single computer", "desktop");
        if (from != ComputerRole.Counter)
            Add(ComputerRole.Counter, "A counter computer",
                "Works with the main computer over the school network; keeps no school records.",
                "Make this a counter computer", "cash-register");
    }

    private Task ChangeAsync(RoleOption option)
    {
        // A change that is not allowed, or made with no recorded role, does nothing and shows no
        // prompt.
        if (!option.Allowed || Info is null) return Task.CompletedTask;
        // The change signs the user out and needs an administrator; ask before it happens.
        if (MessageBox.Show(L.Instance.Get("DraraRix signs you out on this computer to change how it is used. Windows will ask for permission. Continue?"),
            "DraraRix", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        // A move to counter opens the shell's "find" step, while every other role opens "confirm".
        shell.Value.ShowRole(Info, option.Role == ComputerRole.Counter ? "find" : "confirm", option.Role,
            option.Change.RetiresHost, HoldsSchool, School);
        return Task.CompletedTask;
    }

    /// <summary>True for an IPv4 address in a private LAN range.</summary>
    private static bool IsPrivate(System.Net.IPAddress a)
    {
        var b = a.GetAddressBytes();
        // Any address that is not 4 bytes, such as IPv6, counts as not private.
        if (b.Length != 4) return false;
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
}
