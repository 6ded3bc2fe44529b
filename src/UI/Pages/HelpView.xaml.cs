/*
 * a WPF page with no logic of its own beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class HelpView : UserControl
{
	public HelpView() => InitializeComponent();
}
