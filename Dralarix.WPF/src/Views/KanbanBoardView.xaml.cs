using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The Kanban board of the devices list.</summary>
public partial class KanbanBoardView : UserControl
{
    /// <summary>
    /// Loads the layout defined in XAML; there is no other logic.
    /// </summary>
    public KanbanBoardView() => InitializeComponent();
}
