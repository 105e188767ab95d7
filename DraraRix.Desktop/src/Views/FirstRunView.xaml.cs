/*
 * Passes password box contents to FirstRunViewModel for account creation, sign-in and sign-up,
 * with Enter as a shortcut. It clears the boxes once the view model's Mode shows the step has
 * moved on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class FirstRunView : UserControl
{
    public FirstRunView() => InitializeComponent();

    private async void Create_Click(object sender, RoutedEventArgs e) => await ((FirstRunViewModel)DataContext).CreateAsync(Password.Password, Confirm.Password);

    /// <summary>
    /// Repeated key events from a held Enter are ignored, so one press triggers one attempt.
    /// </summary>
    private void Confirm_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && !e.IsRepeat) Create_Click(sender, e); }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var password = SignInPassword.Password;
        await ((FirstRunViewModel)DataContext).SignInAsync(password);
        // The password is cleared only after Mode leaves "signin"; while Mode stays there, the
        // entry is kept.
        if (((FirstRunViewModel)DataContext).Mode != "signin") SignInPassword.Clear();
    }

    private void SignIn_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && !e.IsRepeat) SignIn_Click(sender, e); }

    private async void SignUp_Click(object sender, RoutedEventArgs e)
    {
        await ((FirstRunViewModel)DataContext).SignUpAsync(SignUpPassword.Password, SignUpConfirm.Password);
        if (((FirstRunViewModel)DataContext).Mode == "verify") { SignUpPassword.Clear(); SignUpConfirm.Clear(); }
    }
    internal void TypePasswords(string password, string confirmation) { Password.Password = password; Confirm.Password = confirmation; }
}
