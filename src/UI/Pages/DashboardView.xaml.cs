/*
 * Code-behind that only loads the dashboard page's markup.
 */
namespace CymeNia.UI.Pages;

public partial class DashboardView
{
    public DashboardView() => InitializeComponent();
}
