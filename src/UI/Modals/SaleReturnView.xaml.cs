using System.Windows.Controls;
using CymeNia.UI.Controls;

namespace CymeNia.UI.Modals;

public partial class SaleReturnView : UserControl { public SaleReturnView() => InitializeComponent(); }
