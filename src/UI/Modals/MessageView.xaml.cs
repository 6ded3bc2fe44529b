using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class MessageView : UserControl { public MessageView() => InitializeComponent(); }
