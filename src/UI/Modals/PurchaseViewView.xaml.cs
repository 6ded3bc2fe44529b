/*
 * Code-behind for the purchase view control; its only job is loading the XAML layout.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class PurchaseViewView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the matching XAML file.
    /// </summary>
    public PurchaseViewView() => InitializeComponent();
}
