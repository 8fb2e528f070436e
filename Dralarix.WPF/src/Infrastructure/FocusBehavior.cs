/*
 * Moves keyboard focus to a control on load and again whenever a bound trigger value changes.
 * Focus is queued on the dispatcher at Input priority rather than set at once, and a TextBox also
 * gets all of its text selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors;

namespace Dralarix.WPF.Infrastructure;

/// <summary>
/// Focuses the associated control when it first loads and again whenever the
/// <see cref="RefocusTrigger"/> changes.
/// </summary>
public class FocusBehavior : Behavior<Control>
{
    /// <summary>
    /// Only a change of value fires the callback; binding a counter or a fresh object gives a
    /// refocus on each change.
    /// </summary>
    public static readonly DependencyProperty RefocusTriggerProperty =
        DependencyProperty.Register(nameof(RefocusTrigger), typeof(object), typeof(FocusBehavior), new PropertyMetadata(null,
            (d, _) => ((FocusBehavior)d).FocusSoon()));

    public object? RefocusTrigger
    {
        get => GetValue(RefocusTriggerProperty);
        set => SetValue(RefocusTriggerProperty, value);
    }

    public bool FocusOnLoad { get; set; } = true;

    protected override void OnAttached() => AssociatedObject.Loaded += OnLoaded;
    protected override void OnDetaching() => AssociatedObject.Loaded -= OnLoaded;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (FocusOnLoad) FocusSoon();
    }

    private void FocusSoon()
    {
        var target = AssociatedObject;
        // Before the control loads there is nothing to focus; the Loaded handler covers the first
        // focus.
        if (target is null || !target.IsLoaded) return;

        target.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Both calls are made so the element takes logical and keyboard focus.
            target.Focus();
            Keyboard.Focus(target);
            (target as TextBox)?.SelectAll();
        });
    }
}
