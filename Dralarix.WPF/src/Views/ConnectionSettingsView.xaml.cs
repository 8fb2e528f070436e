using System.Windows;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal SQL Server connection dialog; closes with true once the setting is saved.</summary>
public partial class ConnectionSettingsView : Window
{
    public ConnectionSettingsView(ConnectionSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // PasswordBox.Password cannot be bound; it starts with the saved password.
        PasswordInput.Password = viewModel.Password;
        PasswordInput.PasswordChanged += (_, _) => viewModel.Password = PasswordInput.Password;
        viewModel.CloseRequested += (_, saved) => DialogResult = saved;
    }
}
