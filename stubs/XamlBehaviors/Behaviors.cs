// Stand-in for the NuGet package Microsoft.Xaml.Behaviors.Wpf, which is not served here.
// Only what Dralarix uses: Behavior, Behavior<T>, BehaviorCollection and the attached
// Interaction.Behaviors collection, under the package's own xmlns
// (xmlns:b="http://schemas.microsoft.com/xaml/behaviors").
// As in the package, behaviors are Freezables (Animatable) held in a FreezableCollection set on
// the element, so bindings on a behavior's properties see the element's DataContext.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors;

/// <summary>A piece of behaviour attached to one element (see <see cref="Behavior{T}"/>).</summary>
public abstract class Behavior : Animatable
{
    private readonly Type _associatedType;

    internal Behavior(Type associatedType) => _associatedType = associatedType;

    /// <summary>The element this behavior is attached to; null while detached.</summary>
    protected DependencyObject? AssociatedObject { get; private set; }

    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
        if (AssociatedObject is not null)
            throw new InvalidOperationException("A behavior can be attached to one element only.");
        if (!_associatedType.IsInstanceOfType(dependencyObject))
            throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");
        WritePreamble();
        AssociatedObject = dependencyObject;
        WritePostscript();
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObject is null) return;
        OnDetaching();
        WritePreamble();
        AssociatedObject = null;
        WritePostscript();
    }

    /// <summary>Called after the behavior is attached; hook the element's events here.</summary>
    protected virtual void OnAttached() { }

    /// <summary>Called before the behavior is detached; unhook the element's events here.</summary>
    protected virtual void OnDetaching() { }

    protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
}

/// <summary>A behavior for elements of type <typeparamref name="T"/>.</summary>
public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected Behavior() : base(typeof(T)) { }

    protected new T AssociatedObject => (T)base.AssociatedObject!;
}

/// <summary>The behaviors of one element; items added or removed while attached attach or detach at once.</summary>
public sealed class BehaviorCollection : FreezableCollection<Behavior>
{
    private readonly List<Behavior> _attached = [];

    public BehaviorCollection() => ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;

    public DependencyObject? AssociatedObject { get; private set; }

    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
        if (AssociatedObject is not null)
            throw new InvalidOperationException("A behavior collection can be attached to one element only.");
        AssociatedObject = dependencyObject;
        Sync();
    }

    public void Detach()
    {
        foreach (var behavior in _attached) behavior.Detach();
        _attached.Clear();
        AssociatedObject = null;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (AssociatedObject is not null) Sync();
    }

    /// <summary>Detaches the behaviors that left the collection and attaches the ones that joined it.</summary>
    private void Sync()
    {
        foreach (var gone in _attached.Where(b => !Contains(b)).ToList())
        {
            gone.Detach();
            _attached.Remove(gone);
        }
        foreach (var behavior in this.Where(b => !_attached.Contains(b)).ToList())
        {
            behavior.Attach(AssociatedObject!);
            _attached.Add(behavior);
        }
    }

    protected override Freezable CreateInstanceCore() => new BehaviorCollection();
}

/// <summary>Hosts the attached <c>Interaction.Behaviors</c> collection.</summary>
public static class Interaction
{
    // Registered under another name, as in the package, so XAML always goes through GetBehaviors
    // (which creates the collection) and never replaces it.
    private static readonly DependencyProperty BehaviorsProperty =
        DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
            new FrameworkPropertyMetadata(OnBehaviorsChanged));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection();
            obj.SetValue(BehaviorsProperty, behaviors);
        }
        return behaviors;
    }

    private static void OnBehaviorsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as BehaviorCollection)?.Detach();
        (e.NewValue as BehaviorCollection)?.Attach(obj);
    }
}
