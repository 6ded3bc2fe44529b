/*
 * Code-behind for the opening stock page. It only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

public partial class OpeningStockView : UserControl
{
    public OpeningStockView()
    {
        InitializeComponent();
    }
}
