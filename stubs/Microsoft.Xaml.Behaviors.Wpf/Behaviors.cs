// Stand-in for Microsoft.Xaml.Behaviors.Wpf: Behavior<T> (AssociatedObject, OnAttached, OnDetaching), which the
// view behaviours derive from, and the attached Interaction.Behaviors collection that attaches them from XAML.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    ///     A piece of behaviour attached to one object; OnAttached and OnDetaching hook and unhook it.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        protected DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, AssociatedObject))
            {
                return;
            }

            if (AssociatedObject != null)
            {
                throw new InvalidOperationException("A behavior can be attached to one object only.");
            }

            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null)
            {
                return;
            }

            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    /// <summary>
    ///     A behaviour for objects of type <typeparamref name="T" />.
    /// </summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>
    ///     The behaviours of one object: added ones are attached to it, removed ones detached.
    /// </summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly DependencyObject _owner;

        internal BehaviorCollection(DependencyObject owner)
        {
            _owner = owner;
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
            {
                behavior.Detach();
            }

            foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
            {
                behavior.Attach(_owner);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    ///     The attached Behaviors collection (XAML: b:Interaction.Behaviors).
    /// </summary>
    public static class Interaction
    {
        private static readonly DependencyProperty ShadowBehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors",
            typeof(BehaviorCollection),
            typeof(Interaction),
            new FrameworkPropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(ShadowBehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(ShadowBehaviorsProperty, behaviors);
            }

            return behaviors;
        }
    }
}
