/*
 * Code-behind that only loads the expiry report page's markup.
 */
namespace CymeNia.UI.Pages;

public partial class ExpiryReportView
{
    public ExpiryReportView() => InitializeComponent();
}
