/*
 * Loads its XAML layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>A placeholder section.</summary>
public partial class PlaceholderView : UserControl
{
    public PlaceholderView() => InitializeComponent();
}
