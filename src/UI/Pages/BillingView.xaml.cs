using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CymeNia.UI.Pages;

public partial class BillingView : UserControl
{
    public BillingView() => InitializeComponent();

    /// <summary>A cart quantity typed into its box is handed to BillingVm.QtyTyped on Enter, when the box loses focus, or when the window commits it before ctrl+Enter saves.</summary>
    private void QtyCommit(object sender, RoutedEventArgs e)
    {
        if (e is KeyEventArgs key && key.Key != Key.Enter) return;
        if (sender is TextBox box && box.DataContext is CartRow row && DataContext is BillingVm vm)
            vm.QtyTyped(row, box.Text);
    }
}
