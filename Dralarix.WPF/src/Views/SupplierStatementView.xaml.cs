/*
 * Hosts a SupplierStatementViewModel and closes without setting a dialog result when the view
 * model raises CloseRequested, ignoring the value it passes. The drag area moves the window.
 */
using System.Windows;
using System.Windows.Input;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal supplier account statement window.</summary>
public partial class SupplierStatementView : Window
{
    public SupplierStatementView(SupplierStatementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }

    private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
