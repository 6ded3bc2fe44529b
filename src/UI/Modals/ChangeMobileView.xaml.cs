using System.Windows;
using System.Windows.Controls;

namespace CymeNia.UI.Modals;

/// <summary>A password box cannot be bound, so its text is handed to the view
/// model as it is typed.</summary>
public partial class ChangeMobileView : UserControl
{
    public ChangeMobileView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// The whole current password is copied into the view model on each change event, not just the
    /// typed character.
    /// </summary>
    private void OnPassword(object sender, RoutedEventArgs e)
    {
        if (DataContext is ChangeMobileVm vm) vm.Password = ((PasswordBox)sender).Password;
    }
}
