using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class PaymentView : UserControl { public PaymentView() => InitializeComponent(); }
