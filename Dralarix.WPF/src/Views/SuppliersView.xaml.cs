/*
 * Loads its XAML layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The suppliers section.</summary>
public partial class SuppliersView : UserControl
{
    public SuppliersView() => InitializeComponent();
}
