using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class PurchaseEntryView : UserControl { public PurchaseEntryView() => InitializeComponent(); }
