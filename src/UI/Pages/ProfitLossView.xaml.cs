using System.Windows.Controls;

namespace CymeNia.UI.Pages;

// UI.15k — the profit & loss card (review item 11): item cost beside
// transaction revenue, so the owner reads margin by item. Columns are
// Items / Revenue / Cost / Profit / Margin.
public partial class ProfitLossView : UserControl
{
    /// <summary>
    /// The view holds no logic; the totals, rows and summary come from its DataContext bindings.
    /// </summary>
    public ProfitLossView() => InitializeComponent();
}
