/*
 * code-behind for a WPF page; construction just builds its XAML-declared controls.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class GstSettingsView : UserControl
{
	public GstSettingsView() => InitializeComponent();
}
