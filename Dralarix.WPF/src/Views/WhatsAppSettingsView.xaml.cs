/*
 * Loads its XAML layout and has no behavior of its own.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The WhatsApp settings section.</summary>
public partial class WhatsAppSettingsView : UserControl
{
    public WhatsAppSettingsView() => InitializeComponent();
}
