using System.Windows;
using System.Windows.Controls;

namespace CymeNia.UI.Modals;

public partial class StaffFormView : UserControl
{
    /// <summary>
    /// The layout is in the XAML; this code only builds it.
    /// </summary>
    public StaffFormView() => InitializeComponent();

    /// <summary>A password box cannot be bound, so its text is handed to the view model as it is typed.</summary>
    private void OnPassword(object sender, RoutedEventArgs e)
    {
        if (DataContext is StaffFormVm vm) vm.Password = ((PasswordBox)sender).Password;
    }
}
