using System.Windows.Controls;

namespace CymeNia.UI.Pages;

// UI.15k — the printer setup screen (review item 6): choose the printer the
// throughput test runs on and read off a rough pages-a-minute, instead of the
// owner buying a printer by guesswork.
public partial class PrinterView : UserControl
{
    /// <summary>
    /// The view holds no logic; the printer list, timings and test command come from its
    /// DataContext.
    /// </summary>
    public PrinterView() => InitializeComponent();
}
