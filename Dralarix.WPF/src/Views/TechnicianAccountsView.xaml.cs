/*
 * Loads its XAML layout and has no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The technician accounts section.</summary>
public partial class TechnicianAccountsView : UserControl
{
    public TechnicianAccountsView() => InitializeComponent();
}
