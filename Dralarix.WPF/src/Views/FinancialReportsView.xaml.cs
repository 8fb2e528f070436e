/*
 * Code-behind whose constructor only builds the page from its markup.
 */
using System.Windows.Controls;

namespace Dralarix.WPF.Views;

/// <summary>The financial reports page.</summary>
public partial class FinancialReportsView : UserControl
{
    public FinancialReportsView() => InitializeComponent();
}
