using System.Windows;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>First-run setup: shop name and the first admin; App handles SetupCompleted.</summary>
public partial class InitialSetupView : Window
{
    public InitialSetupView(InitialSetupViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // PasswordBox.Password cannot be bound; the ViewModel clears both after a successful setup.
        PasswordInput.PasswordChanged += (_, _) => viewModel.Password = PasswordInput.Password;
        ConfirmPasswordInput.PasswordChanged += (_, _) => viewModel.ConfirmPassword = ConfirmPasswordInput.Password;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InitialSetupViewModel.Password) && PasswordInput.Password != viewModel.Password)
                PasswordInput.Password = viewModel.Password;
            else if (e.PropertyName == nameof(InitialSetupViewModel.ConfirmPassword) && ConfirmPasswordInput.Password != viewModel.ConfirmPassword)
                ConfirmPasswordInput.Password = viewModel.ConfirmPassword;
        };
        viewModel.CloseRequested += (_, _) => Close();
    }
}
