// Stand-in for Microsoft.Xaml.Behaviors.Wpf (the package can't be had here), written from the project's
// callers: behaviours that XAML puts in Interaction.Behaviors are attached to the element they sit on.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior
{
    /// <summary>
    /// Attach and Detach are internal here, so only a BehaviorCollection attaches, while in the
    /// library Behavior implements IAttachedObject with a public Attach and Detach.
    /// </summary>
    internal abstract void Attach(DependencyObject associatedObject);
    internal abstract void Detach();
}

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected T AssociatedObject { get; private set; } = null!;

    protected virtual void OnAttached() { }

    protected virtual void OnDetaching() { }

    internal override void Attach(DependencyObject associatedObject)
    {
        AssociatedObject = (T)associatedObject;
        OnAttached();
    }

    internal override void Detach()
    {
        OnDetaching();
        AssociatedObject = null!;
    }
}

/// <summary>The behaviours of one element: adding attaches, removing detaches.</summary>
public sealed class BehaviorCollection(DependencyObject owner) : Collection<Behavior>
{
    protected override void InsertItem(int index, Behavior item)
    {
        base.InsertItem(index, item);
        item.Attach(owner);
    }

    protected override void SetItem(int index, Behavior item)
    {
        this[index].Detach();
        base.SetItem(index, item);
        item.Attach(owner);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this) item.Detach();
        base.ClearItems();
    }
}

public static class Interaction
{
    private static readonly DependencyProperty BehaviorListProperty = DependencyProperty.RegisterAttached(
        "BehaviorList", typeof(BehaviorCollection), typeof(Interaction));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        if (obj.GetValue(BehaviorListProperty) is not BehaviorCollection behaviors)
            obj.SetValue(BehaviorListProperty, behaviors = new BehaviorCollection(obj));
        return behaviors;
    }
}
