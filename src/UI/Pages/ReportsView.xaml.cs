using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class ReportsView : UserControl { public ReportsView() => InitializeComponent(); }
