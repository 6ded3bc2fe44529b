/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;        // UserControl base

namespace CymeNia.UI.Modals;

public partial class ThresholdView : UserControl
{
    public ThresholdView()
    {
        InitializeComponent();
    }
}
