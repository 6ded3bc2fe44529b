/*
 * Code-behind that only loads the bulk import page's markup.
 */
namespace CymeNia.UI.Pages;

public partial class BulkImportView
{
    public BulkImportView() => InitializeComponent();
}
