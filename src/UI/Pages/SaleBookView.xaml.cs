using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class SaleBookView : UserControl { public SaleBookView() => InitializeComponent(); }
