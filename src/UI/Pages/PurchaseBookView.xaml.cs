using System.Windows.Controls;

namespace CymeNia.UI.Pages;

// The purchase book page: one row per purchase
// with its supplier, bill, date, line count, amount and payment status, and
// the suppliers with what is due to each.
public partial class PurchaseBookView : UserControl
{
    /// <summary>
    /// The view holds no logic; its bills, suppliers and counts come from its DataContext.
    /// </summary>
    public PurchaseBookView() => InitializeComponent();
}
