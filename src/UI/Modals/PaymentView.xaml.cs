using System.Windows.Controls;
using CymeNia.UI.Controls;

namespace CymeNia.UI.Modals;

public partial class PaymentView : UserControl { public PaymentView() => InitializeComponent(); }
