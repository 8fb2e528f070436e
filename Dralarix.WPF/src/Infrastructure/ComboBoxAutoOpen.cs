using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dralarix.WPF.Infrastructure;

/// <summary>
/// Opens an editable ComboBox's dropdown when the user types into it, except for navigation
/// and confirmation keys, keeping the caret and selection where the user left them.
/// </summary>
public static class ComboBoxAutoOpen
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(ComboBoxAutoOpen), new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox combo) return;
        // Always removed first so toggling true twice never attaches the handler twice.
        combo.KeyUp -= OnKeyUp;
        if (e.NewValue is true) combo.KeyUp += OnKeyUp;
    }

    private static void OnKeyUp(object sender, KeyEventArgs e)
    {
        var combo = (ComboBox)sender;
        // Navigation and confirm keys would reopen the list the user is closing or moving through,
        // so they are left alone.
        var skip = combo.IsDropDownOpen || e.Key is
            Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down;
        if (skip) return;

        // Relies on the template part name; a template without it, or empty text, leaves the
        // dropdown closed.
        if (combo.Template.FindName("PART_EditableTextBox", combo) is not TextBox box || box.Text.Length == 0)
            return;

        // Keep the caret and highlight exactly as the user left them — the keystroke itself has
        // already been inserted by the time KeyUp fires.
        var caret = box.SelectionStart;
        var highlight = box.SelectionLength;
        // Opening the dropdown may move the selection in the text box, so the saved range is
        // restored afterwards.
        combo.IsDropDownOpen = true;
        box.Select(caret, highlight);
    }
}
