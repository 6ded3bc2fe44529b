using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class SaleReturnView : UserControl { public SaleReturnView() => InitializeComponent(); }
