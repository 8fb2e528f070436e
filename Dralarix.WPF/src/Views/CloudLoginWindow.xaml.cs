using System.Windows;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>
/// Cloud sign-in, trial start and server key; App.EnsureLicenseAsync shows it as a dialog and reads
/// the ViewModel's Result.
/// </summary>
public partial class CloudLoginWindow : Window
{
    public CloudLoginWindow(CloudLoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // PasswordBox.Password cannot be bound; it starts with the remembered password and follows
        // the plain-text box when "show password" is used.
        PasswordInput.Password = viewModel.Password;
        PasswordInput.PasswordChanged += (_, _) => viewModel.Password = PasswordInput.Password;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CloudLoginViewModel.Password) && PasswordInput.Password != viewModel.Password)
                PasswordInput.Password = viewModel.Password;
        };
        // DialogResult closes the window and tells the caller whether a licence was obtained.
        viewModel.CloseRequested += (_, success) => DialogResult = success;
    }
}
