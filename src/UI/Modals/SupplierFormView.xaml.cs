/*
 * Loads the view's XAML markup when constructed; it adds no other behaviour.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class SupplierFormView : UserControl
{
    public SupplierFormView() => InitializeComponent();
}
