/*
 * Loads its XAML layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The settings section.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
