/*
 * Hosts an UpdateViewModel and sets DialogResult to the installing flag passed with
 * CloseRequested. While a download is running, any close attempt, including one raised by setting
 * DialogResult, is refused and turned into the cancel-download command, so the window stays open
 * until a later close happens with no download running.
 */
using System.Windows;
using System.Windows.Input;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal update window; closing it while downloading cancels the download instead.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateViewModel _viewModel;

    public UpdateWindow(UpdateViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += (_, installing) => DialogResult = installing;
        Closing += (_, e) =>
        {
            if (_viewModel.IsDownloading)
            {
                _viewModel.CancelDownloadCommand.Execute(null);
                e.Cancel = true;
            }
        };
    }

    private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
