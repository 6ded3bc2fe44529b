/*
 * Code-behind that only loads the stock report view's XAML markup.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class StockReportView : UserControl
{
    public StockReportView()
    {
        InitializeComponent();
    }
}
