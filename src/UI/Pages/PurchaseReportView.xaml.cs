/*
 * Code-behind for the purchase report page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class PurchaseReportView : UserControl
{
    public PurchaseReportView() => InitializeComponent();
}
