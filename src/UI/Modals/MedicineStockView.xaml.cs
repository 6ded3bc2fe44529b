using System.Windows;
using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class MedicineStockView : UserControl
{
    public MedicineStockView()
    {
        InitializeComponent();

        // Opened from a purchase entry, the medicine panel takes all three
        // columns and the frame is kept narrower.
        DataContextChanged += (_, _) =>
        {
            var forPurchase = DataContext is MedicineStockVm { ForPurchaseEntry: true };
            // Any other view model, or none, gets the single column and the wider 1200 frame.
            Grid.SetColumnSpan(MedicinePanel, forPurchase ? 3 : 1);
            Frame.MaxWidth = forPurchase ? 760 : 1200;
        };
    }
}
