/*
 * Hosts a ReceiveOrderViewModel and sets DialogResult to the flag passed with CloseRequested,
 * which closes the modal window so ShowDialog returns that flag. The drag area moves the window.
 */
using System.Windows;
using System.Windows.Input;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>The modal receive-goods window; closes with its result.</summary>
public partial class ReceiveOrderView : Window
{
    public ReceiveOrderView(ReceiveOrderViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, received) => DialogResult = received;
    }

    private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
