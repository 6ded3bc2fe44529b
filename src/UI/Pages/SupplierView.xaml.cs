/*
 * Code-behind that only loads the supplier view's XAML markup.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class SupplierView : UserControl
{
    public SupplierView()
    {
        InitializeComponent();
    }
}
