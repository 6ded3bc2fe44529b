using System.Windows.Controls;

namespace CymeNia.UI.Pages;

// The printer setup screen: choose the receipt printer,
// the paper and what prints, and print a sample receipt on it.
public partial class PrinterView : UserControl
{
    /// <summary>
    /// The view holds no logic; the printer list, print settings and test command come from its
    /// DataContext.
    /// </summary>
    public PrinterView() => InitializeComponent();
}
