/*
 * Lets an element be dragged onto another and hands the drop to a command. DragSourceBehavior
 * notes where the left button went down, and once the mouse moves past the system drag distance it
 * starts a Move drag carrying the element's DataContext under a private format key.
 * DropTargetBehavior accepts only data under that key, sets its IsDragOver flag while such data
 * hovers, and on drop wraps the item and its Target in a DropPayload for Command.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace Dralarix.WPF.Infrastructure;

/// <summary>
/// Item is the dragged element's DataContext; Target is whatever the drop behavior's Target holds
/// and may be null.
/// </summary>
public record DropPayload(object Item, object? Target);

/// <summary>
/// Turns any FrameworkElement into a drag source once it has moved past the system threshold.
/// The associated element's DataContext becomes the dragged item.
/// </summary>
public class DragSourceBehavior : Behavior<FrameworkElement>
{
    /// <summary>
    /// The drop target accepts only data stored under this key, so it ties the two behaviors
    /// together.
    /// </summary>
    internal const string DataFormat = "Dralarix.DragItem";

    /// <summary>
    /// Null when no press is pending; it is cleared on button up and when a drag starts, so one
    /// press starts at most one drag.
    /// </summary>
    private Point? _pressPosition;

    protected override void OnAttached()
    {
        AssociatedObject.PreviewMouseLeftButtonDown += OnMouseDown;
        AssociatedObject.PreviewMouseMove += OnMouseMove;
        AssociatedObject.PreviewMouseLeftButtonUp += OnMouseUp;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseLeftButtonDown -= OnMouseDown;
        AssociatedObject.PreviewMouseMove -= OnMouseMove;
        AssociatedObject.PreviewMouseLeftButtonUp -= OnMouseUp;
    }

    /// <summary>
    /// Positions are taken against the window root, so press and move points share one coordinate
    /// space.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e) => _pressPosition = e.GetPosition(null);
    private void OnMouseUp(object sender, MouseButtonEventArgs e) => _pressPosition = null;

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressPosition is null || e.LeftButton != MouseButtonState.Pressed)
            return;
        if (AssociatedObject.DataContext is null)
            return;

        // A drag starts once either axis reaches its threshold: with 4-pixel limits, a move of (5,
        // 1) starts one and (3, 3) does not.
        var delta = e.GetPosition(null) - _pressPosition.Value;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // Cleared before DoDragDrop, which runs until the drag ends, so later moves of the same
        // press cannot start a second drag.
        _pressPosition = null;
        DragDrop.DoDragDrop(AssociatedObject, new DataObject(DataFormat, AssociatedObject.DataContext), DragDropEffects.Move);
    }
}

/// <summary>
/// Accepts dragged items and runs the command with a <see cref="DropPayload"/>. Exposes an
/// attached IsDragOver flag so the visual can indicate a valid target.
/// </summary>
public class DropTargetBehavior : Behavior<FrameworkElement>
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(DropTargetBehavior));

    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(object), typeof(DropTargetBehavior));

    /// <summary>
    /// Attached rather than plain, so it sits on the associated element and that element's styles
    /// and triggers can read it.
    /// </summary>
    public static readonly DependencyProperty IsDragOverProperty =
        DependencyProperty.RegisterAttached("IsDragOver", typeof(bool), typeof(DropTargetBehavior), new PropertyMetadata(false));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public static bool GetIsDragOver(DependencyObject element) => (bool)element.GetValue(IsDragOverProperty);
    public static void SetIsDragOver(DependencyObject element, bool value) => element.SetValue(IsDragOverProperty, value);

    protected override void OnAttached()
    {
        // Without AllowDrop the element raises none of the drag events below.
        AssociatedObject.AllowDrop = true;
        AssociatedObject.DragOver += OnDragOver;
        AssociatedObject.DragLeave += OnDragLeave;
        AssociatedObject.Drop += OnDrop;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.DragOver -= OnDragOver;
        AssociatedObject.DragLeave -= OnDragLeave;
        AssociatedObject.Drop -= OnDrop;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Foreign data gets no drop effect and leaves IsDragOver false; marking the event handled
        // keeps that effect from being overridden further up.
        var ok = e.Data.GetDataPresent(DragSourceBehavior.DataFormat);
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        SetIsDragOver(AssociatedObject, ok);
    }

    private void OnDragLeave(object sender, DragEventArgs e) => SetIsDragOver(AssociatedObject, false);

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The flag is cleared before the command runs, so the highlight goes away even if nothing
        // executes.
        SetIsDragOver(AssociatedObject, false);
        e.Handled = true;
        var item = e.Data.GetData(DragSourceBehavior.DataFormat);
        // Nothing runs when the data is missing, Command is null or CanExecute returns false.
        var payload = item is null ? null : new DropPayload(item, Target);
        if (payload is not null && Command?.CanExecute(payload) == true)
            Command.Execute(payload);
    }
}
