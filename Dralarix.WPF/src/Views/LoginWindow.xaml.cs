using System.Windows;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>Staff sign-in; App handles LoginSucceeded and SetupRequired, this window the rest.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // PasswordBox.Password cannot be bound, so it is copied both ways by hand.
        PasswordInput.PasswordChanged += (_, _) => viewModel.Password = PasswordInput.Password;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LoginViewModel.Password) && PasswordInput.Password != viewModel.Password)
                PasswordInput.Password = viewModel.Password;
        };
        viewModel.CloseRequested += (_, _) => Close();
        // Prepares the database and hands over to the first-run setup when no users exist.
        Loaded += (_, _) => viewModel.InitializeCommand.Execute(null);
    }
}
