using System.Windows.Controls;

namespace CymeNia.UI.Pages;

// UI.15k — the profit & loss card (review item 11): revenue, cost of sales,
// gross profit, expenses, net profit and margin for the chosen period.
public partial class ProfitLossView : UserControl
{
    /// <summary>
    /// The view holds no logic; the period and its figures come from its DataContext bindings.
    /// </summary>
    public ProfitLossView() => InitializeComponent();
}
