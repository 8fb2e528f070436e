using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The parts compatibility page.</summary>
public partial class CompatibilityView : UserControl
{
    /// <summary>
    /// Loads the layout defined in XAML; there is no other logic.
    /// </summary>
    public CompatibilityView() => InitializeComponent();
}
