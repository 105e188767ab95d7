// Entering the office's web address, then signing in. A computer the server has not added yet is paired
// with the code entered here; the error text uses Support.ApiErrorText, shared by both commands.

using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class SignInViewModel : ObservableObject
{
    private readonly DraraRixApi _api;
    private readonly LocalStore _store;
    private readonly Lazy<ShellViewModel> _shell;

    [ObservableProperty] private string _login;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private bool _needsPairing;
    [ObservableProperty] private string _pairingCode;

    public SignInViewModel(DraraRixApi api, LocalStore store, Lazy<ShellViewModel> shell)
    {
        _api = api;
        _store = store;
        _shell = shell;
        // Seeded from the last login of this installation.
        _login = _store.LoadSettings().LastUser ?? "";
        _pairingCode = "";
    }

    /// <summary>The web address sign-in and pairing go to.</summary>
    public string Host => _api.Http.BaseAddress?.Authority ?? "";

    [RelayCommand]
    private async Task SignInAsync(string? password)
    {
        // A second press while a request is in flight is dropped rather than queued.
        if (Busy)
            return;
        Busy = true;
        Error = null;
        try
        {
            // The machine name goes with the credentials so the server can tell which computer is
            // signing in.
            var issued = await _api.SignInAsync(Login, password ?? "", Environment.MachineName);
            // The token is set on the client before the session is saved and the shell is told, so
            // calls made during SignedInAsync are authorised.
            _api.Http.Token = issued.Token;
            _store.SaveSession(new LocalStore.Session(_api.Http.BaseAddress!.ToString(), issued.Token));
            // Only the last user is replaced; the other stored settings are carried over.
            _store.SaveSettings(_store.LoadSettings() with { LastUser = Login });
            await _shell.Value.SignedInAsync();
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            // This error code alone reveals the pairing-code entry; other failures just show the
            // text.
            if (ex.Code == "device.not_added")
                NeedsPairing = true;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Pairs this computer with the code entered; no token comes back from this.</summary>
    [RelayCommand]
    private async Task PairAsync()
    {
        var device = ThisComputer.Current;
        // With no identity for this computer there is nothing to pair, so the command does
        // nothing.
        if (Busy || device is null)
            return;
        Busy = true;
        Error = null;
        try
        {
            var paired = await _api.PairCounterAsync(PairingCode.Trim(), device);
            // Pairing does not sign in: the form returns to the password step and the server's
            // message is shown as a notice.
            NeedsPairing = false;
            PairingCode = "";
            Notice = L.Error(paired.Message, paired.Template);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void ChangeHost() => _shell.Value.ShowConnect();
}
