/*
 * Shows a PatternViewerModel by making it the binding source, moves the window when its drag area
 * is pressed, and closes on the close button.
 */
using System.Windows;
using System.Windows.Input;

namespace Dralarix.WPF.Views;

/// <summary>The modal window that shows a titled pattern.</summary>
public partial class PatternViewerWindow : Window
{
    public PatternViewerWindow(PatternViewerModel model)
    {
        InitializeComponent();
        DataContext = model;
    }

    private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
