// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel): dependency
// properties, their values, bindings and event handlers. Written from this repository's callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace System.Workflow.ComponentModel
{
    [Flags]
    public enum DependencyPropertyOptions
    {
        Default = 0,
        ReadOnly = 1,
        Metadata = 2
    }

    public class PropertyMetadata
    {
        private DependencyPropertyOptions options;

        public PropertyMetadata(DependencyPropertyOptions options)
        {
            this.options = options;
        }

        public DependencyPropertyOptions Options
        {
            get { return options; }
        }
    }

    public sealed class DependencyProperty
    {
        private string name;
        private Type propertyType;
        private Type ownerType;

        private DependencyProperty(string name, Type propertyType, Type ownerType)
        {
            this.name = name;
            this.propertyType = propertyType;
            this.ownerType = ownerType;
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty(name, propertyType, ownerType);
        }

        /// <summary>
        /// The metadata is dropped, and with it the ReadOnly and Metadata options, while the
        /// framework keeps it as DefaultMetadata. Registering the same name on the same owner twice
        /// also succeeds here, where the framework throws.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            return new DependencyProperty(name, propertyType, ownerType);
        }

        public string Name
        {
            get { return name; }
        }

        public Type PropertyType
        {
            get { return propertyType; }
        }

        /// <summary>
        /// The field "NameProperty" of the type or one of its bases, as the markup reader finds it.
        /// </summary>
        internal static DependencyProperty FromName(string name, Type ownerType)
        {
            FieldInfo field = ownerType.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return field == null ? null : field.GetValue(null) as DependencyProperty;
        }
    }

    /// <summary>
    /// Stands for the value of Path on the activity called Name in the same workflow.
    /// </summary>
    public sealed class ActivityBind
    {
        private string name;
        private string path;

        public ActivityBind(string name, string path)
        {
            this.name = name;
            this.path = path;
        }

        public string Name
        {
            get { return name; }
        }

        public string Path
        {
            get { return path; }
        }

        internal object GetRuntimeValue(DependencyObject target)
        {
            Activity source = target.RootActivity.GetActivityByName(name);
            if (source == null)
                throw new InvalidOperationException("Activity '" + name + "' of binding " + ToString() + " does not exist");
            object value = source;
            if (path != null)
                foreach (string part in path.Split('.'))
                    value = value.GetType().GetProperty(part).GetValue(value, null);
            return value;
        }

        public override string ToString()
        {
            return "{ActivityBind " + name + ",Path=" + path + "}";
        }
    }

    public abstract class DependencyObject : IComponent
    {
        private ISite site;
        private Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        private Dictionary<DependencyProperty, ActivityBind> bindings = new Dictionary<DependencyProperty, ActivityBind>();
        private Dictionary<DependencyProperty, Delegate> handlers = new Dictionary<DependencyProperty, Delegate>();

        public event EventHandler Disposed;

        /// <summary>
        /// Set by a design-time host.
        /// </summary>
        public ISite Site
        {
            get { return site; }
            set { site = value; }
        }

        public void Dispose()
        {
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// The activity whose workflow a binding of this object is resolved in.
        /// </summary>
        internal abstract Activity RootActivity { get; }

        /// <summary>
        /// A bound property reads its source; an unset value type reads as its type's default.
        /// </summary>
        public object GetValue(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            if (bindings.TryGetValue(dependencyProperty, out bind))
                return bind.GetRuntimeValue(this);
            object value;
            if (values.TryGetValue(dependencyProperty, out value))
                return value;
            if (dependencyProperty.PropertyType.IsValueType)
                return Activator.CreateInstance(dependencyProperty.PropertyType);
            return null;
        }

        /// <summary>
        /// No option is checked, so a read-only or metadata property can be set like any other. The
        /// framework throws for those.
        /// </summary>
        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            bindings.Remove(dependencyProperty);
            values[dependencyProperty] = value;
        }

        protected void SetReadOnlyPropertyValue(DependencyProperty dependencyProperty, object value)
        {
            values[dependencyProperty] = value;
        }

        public bool IsBindingSet(DependencyProperty dependencyProperty)
        {
            return bindings.ContainsKey(dependencyProperty);
        }

        public ActivityBind GetBinding(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            bindings.TryGetValue(dependencyProperty, out bind);
            return bind;
        }

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind)
        {
            bindings[dependencyProperty] = bind;
        }

        public void AddHandler(DependencyProperty dependencyEvent, object value)
        {
            Delegate existing;
            handlers.TryGetValue(dependencyEvent, out existing);
            handlers[dependencyEvent] = Delegate.Combine(existing, (Delegate)value);
        }

        public void RemoveHandler(DependencyProperty dependencyEvent, object value)
        {
            Delegate existing;
            if (handlers.TryGetValue(dependencyEvent, out existing))
                handlers[dependencyEvent] = Delegate.Remove(existing, (Delegate)value);
        }

        protected void RaiseEvent(DependencyProperty dependencyEvent, object sender, EventArgs e)
        {
            Delegate handler;
            if (handlers.TryGetValue(dependencyEvent, out handler) && handler != null)
                ((EventHandler)handler)(sender, e);
        }
    }
}
