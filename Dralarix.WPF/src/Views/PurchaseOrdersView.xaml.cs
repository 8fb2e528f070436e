/*
 * Loads its XAML layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The purchase orders section.</summary>
public partial class PurchaseOrdersView : UserControl
{
    public PurchaseOrdersView() => InitializeComponent();
}
