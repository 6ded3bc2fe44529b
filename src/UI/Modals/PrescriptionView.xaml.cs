using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class PrescriptionView : UserControl { public PrescriptionView() => InitializeComponent(); }
