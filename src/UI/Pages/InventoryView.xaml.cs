/*
 * code-behind of a WPF page; the constructor only loads the controls declared in XAML.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class InventoryView : UserControl
{
	public InventoryView() => InitializeComponent();
}
