/*
 * Code-behind that only loads the item editing page's markup.
 */
namespace CymeNia.UI.Pages;

public partial class EditItemView
{
    public EditItemView() => InitializeComponent();
}
