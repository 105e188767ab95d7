/*
 * Code-behind that only loads the biometric settings view's markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;


public partial class BiometricSettingsView : UserControl
{
    public BiometricSettingsView()
    {
        InitializeComponent();
    }
}
