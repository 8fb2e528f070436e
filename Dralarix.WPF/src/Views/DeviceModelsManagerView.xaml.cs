using System.Windows;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal device-models manager; closes with true when models were added or deleted.</summary>
public partial class DeviceModelsManagerView : Window
{
    public DeviceModelsManagerView(DeviceModelsManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, changed) => DialogResult = changed;
    }
}
