using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class StaffFormView : UserControl
{
    /// <summary>
    /// The layout is in the XAML; this code only builds it.
    /// </summary>
    public StaffFormView() => InitializeComponent();
}
