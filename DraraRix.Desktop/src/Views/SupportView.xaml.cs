/*
 * Code-behind for a user control whose content is defined in its XAML.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views
{
    public partial class SupportView : UserControl
    {
        public SupportView() => InitializeComponent();
    }
}
