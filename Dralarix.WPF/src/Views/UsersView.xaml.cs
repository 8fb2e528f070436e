/*
 * Loads its XAML layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The users section.</summary>
public partial class UsersView : UserControl
{
    public UsersView() => InitializeComponent();
}
