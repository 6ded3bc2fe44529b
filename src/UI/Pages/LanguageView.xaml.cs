/*
 * Code-behind for the language page. It only loads its XAML layout.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

public partial class LanguageView : UserControl
{
    public LanguageView()
    {
        InitializeComponent();
    }
}
