/*
 * Code-behind that only loads the item master view's XAML markup.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class ItemMasterView : UserControl
{
    public ItemMasterView() => InitializeComponent();
}
