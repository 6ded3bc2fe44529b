/*
 * a WPF page's code-behind, whose constructor only loads the XAML-declared layout.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class GstReportView : UserControl
{
	public GstReportView() => InitializeComponent();
}
