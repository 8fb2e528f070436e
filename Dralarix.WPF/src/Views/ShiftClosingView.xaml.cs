/*
 * Loads its XAML layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The shift closing section.</summary>
public partial class ShiftClosingView : UserControl
{
    public ShiftClosingView() => InitializeComponent();
}
