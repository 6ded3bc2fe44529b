using System.Windows.Controls;

namespace CymeNia.UI.Pages;
public partial class ShopProfileView : UserControl { public ShopProfileView() => InitializeComponent(); }
