using System.Windows;
using Dralarix.Core.Models;

namespace Dralarix.WPF.Views;

/// <summary>
/// Asks what happens to an order's external parts on delete; DialogResult is true once a choice is
/// made, and cancelling leaves Choice null.
/// </summary>
public partial class ExternalPartsDispositionWindow : Window
{
    public ExternalPartsDispositionWindow(IReadOnlyList<string> parts)
    {
        InitializeComponent();
        PartsList.ItemsSource = parts;
    }

    public ExternalPartsDisposition? Choice { get; private set; }

    private void OnChoiceClick(object sender, RoutedEventArgs e)
    {
        Choice = (ExternalPartsDisposition)((FrameworkElement)sender).Tag;
        DialogResult = true;
    }
}
