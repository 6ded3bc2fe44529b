using System.Windows.Controls;

namespace CymeNia.UI.Pages;

// The profit & loss card: revenue, cost of sales,
// gross profit, expenses, net profit and margin for the chosen period.
public partial class ProfitLossView : UserControl
{
    /// <summary>
    /// The view holds no logic; the period and its figures come from its DataContext bindings.
    /// </summary>
    public ProfitLossView() => InitializeComponent();
}
