using System.Windows.Controls;

namespace CymeNia.UI.Pages;
public partial class StaffView : UserControl { public StaffView() => InitializeComponent(); }
