using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The devices list page; hosts the Kanban board.</summary>
public partial class DevicesListView : UserControl
{
    /// <summary>
    /// Loads the layout defined in XAML; there is no other logic.
    /// </summary>
    public DevicesListView() => InitializeComponent();
}
