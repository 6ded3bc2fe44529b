using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class BackupView : UserControl { public BackupView() => InitializeComponent(); }
