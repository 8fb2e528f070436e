using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The new order (device intake) page.</summary>
public partial class NewOrderView : UserControl
{
    /// <summary>
    /// Loads the layout defined in XAML; there is no other logic.
    /// </summary>
    public NewOrderView() => InitializeComponent();
}
