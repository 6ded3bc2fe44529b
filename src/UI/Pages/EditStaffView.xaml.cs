/*
 * Code-behind that only loads the staff editing page's markup.
 */
namespace CymeNia.UI.Pages;

public partial class EditStaffView
{
    public EditStaffView() => InitializeComponent();
}
