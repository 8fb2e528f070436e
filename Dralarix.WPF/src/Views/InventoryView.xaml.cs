/*
 * Code-behind whose constructor only builds the control from its markup.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The inventory page.</summary>
public partial class InventoryView : UserControl
{
    public InventoryView() => InitializeComponent();
}
