/*
 * Code-behind for the audit log user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

public partial class AuditLogView : UserControl
{
    public AuditLogView()
    {
        InitializeComponent();
    }
}
