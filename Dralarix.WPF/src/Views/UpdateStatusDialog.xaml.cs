/*
 * Hosts an UpdateStatusViewModel in a window capped to the screen's work area and pushed back
 * inside it whenever its size changes. CloseRequested sets DialogResult to the saved flag. When
 * the parts expander opens, the work is queued at Loaded priority so the TextBoxes it shows are in
 * the visual tree before their bindings are refreshed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dralarix.WPF.ViewModels;

namespace Dralarix.WPF.Views;

/// <summary>
/// The modal update status dialog; closes with its result.
/// </summary>
public partial class UpdateStatusDialog : Window
{
    public UpdateStatusDialog(UpdateStatusViewModel viewModel)
    {
        InitializeComponent();
        MaxHeight = SystemParameters.WorkArea.Height - 16;
        // Leaves 56 units below the window cap for the layout, but never less than 320, so a work
        // area 1040 high gives 1040 - 16 - 56 = 968.
        RootLayout.MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 16 - 56);
        DataContext = viewModel;
        SizeChanged += (_, _) => KeepInsideWorkArea();
        viewModel.CloseRequested += (_, saved) => DialogResult = saved;
    }

    // Re-measure the parts TextBoxes once the expander opens and refresh their bound text.
    private void OnPartsExpanderExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not Expander expander) return;
        expander.Dispatcher.InvokeAsync(() =>
        {
            expander.UpdateLayout();
            foreach (var textBox in FindVisualChildren<TextBox>(expander))
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Walks the tree depth first, yielding a match before any matches nested inside it.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent is null) yield break;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    // Keep the window inside the screen's usable area, top edge first.
    private void KeepInsideWorkArea()
    {
        var area = SystemParameters.WorkArea;
        // The bottom check runs first and is clamped to the top edge, so a window taller than the
        // area stays pinned to the top and overflows only at the bottom.
        if (Top + ActualHeight > area.Bottom)
            Top = Math.Max(area.Top, area.Bottom - ActualHeight);
        if (Top < area.Top)
            Top = area.Top;
    }

    private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
