using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class AlertsView : UserControl { public AlertsView() => InitializeComponent(); }
