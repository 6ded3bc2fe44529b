/*
 * Code-behind that only loads the control's XAML-defined content on construction.
 */
using System.Windows.Controls;

namespace CymeNia.UI.Pages;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
