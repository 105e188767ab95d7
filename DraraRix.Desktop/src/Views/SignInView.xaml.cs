using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>The sign-in page; the password is handed to the command from its PasswordBox, which cannot be bound.</summary>
public partial class SignInView : UserControl
{
    public SignInView() => InitializeComponent();

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SignInViewModel vm) await vm.SignInCommand.ExecuteAsync(Password.Password);
    }
}
