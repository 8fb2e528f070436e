using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The dashboard page.</summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Loads the layout defined in XAML; there is no other logic.
    /// </summary>
    public DashboardView() => InitializeComponent();
}
