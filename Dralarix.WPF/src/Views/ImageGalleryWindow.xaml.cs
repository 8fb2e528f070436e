using System.Windows;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal photo gallery; its ViewModel has no close request, so the window closes itself.</summary>
public partial class ImageGalleryWindow : Window
{
    public ImageGalleryWindow(ImageGalleryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
