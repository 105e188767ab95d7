/*
 * While loaded, this user control calls Relocalize on its SubstitutionsViewModel data context
 * whenever L.Instance raises PropertyChanged for Locale.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views
{
    public partial class SubstitutionsView : UserControl
    {
        public SubstitutionsView()
        {
            InitializeComponent();
            // Re-resolve localized display strings on locale switch
            // without recreating the VM.
            PropertyChangedEventHandler relocalize = (_, e) =>
            {
                // Other property changes, or a data context of another type, are ignored.
                if (e.PropertyName == nameof(L.Locale) && DataContext is SubstitutionsViewModel vm) vm.Relocalize();
            };
            // Reusing one delegate lets Unloaded remove exactly what Loaded added, so an unloaded
            // view gets no calls.
            Loaded += (_, _) => L.Instance.PropertyChanged += relocalize;
            Unloaded += (_, _) => L.Instance.PropertyChanged -= relocalize;
        }
    }
}
