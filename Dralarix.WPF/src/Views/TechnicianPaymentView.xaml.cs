/*
 * Hosts a TechnicianPaymentViewModel and sets DialogResult to the paid flag passed with
 * CloseRequested, which closes the modal window so ShowDialog returns that flag. The drag area
 * moves the window.
 */
using System.Windows;
using System.Windows.Input;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal technician payment window; closes with its result.</summary>
public partial class TechnicianPaymentView : Window
{
    public TechnicianPaymentView(TechnicianPaymentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, paid) => DialogResult = paid;
    }

    private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
