/*
 * Focuses and selects the text of a search box whenever a FocusSearchMessage is sent. The box
 * listens only while it is loaded: it registers on Loaded and unregisters on Unloaded and on
 * detach.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Dralarix.WPF.Navigation;
using Microsoft.Xaml.Behaviors;

namespace Dralarix.WPF.Infrastructure;

public class SearchFocusBehavior : Behavior<TextBox>
{
    protected override void OnAttached()
    {
        AssociatedObject.Loaded += OnLoaded;
        AssociatedObject.Unloaded += OnUnloaded;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Loaded -= OnLoaded;
        AssociatedObject.Unloaded -= OnUnloaded;
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Register fails for a recipient already registered for this message type, and Loaded can
        // fire again after an unload or reload.
        if (!WeakReferenceMessenger.Default.IsRegistered<FocusSearchMessage>(this))
            WeakReferenceMessenger.Default.Register<SearchFocusBehavior, FocusSearchMessage>(this, (behavior, _) => behavior.FocusSearch());
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => WeakReferenceMessenger.Default.UnregisterAll(this);

    private void FocusSearch()
    {
        AssociatedObject.Focus();
        AssociatedObject.SelectAll();
    }
}
