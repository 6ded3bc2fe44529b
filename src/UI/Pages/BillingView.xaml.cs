using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class BillingView : UserControl { public BillingView() => InitializeComponent(); }
