/*
 * Presents one named entry of a component's ParameterBindings collection as an editable property
 * in the designer grid under the "SqlParameters" category. Reads and writes go to a
 * WorkflowParameterBinding found by the descriptor's Name. The collection is found by reflection
 * rather than through a typed interface. A value is stored as an ActivityBind binding or as a
 * literal, and GetValue reports whichever one is set.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;

using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;

namespace ProcessMapping.Activities
{
    internal sealed class SqlParameterPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// When this is null, PropertyType falls back to ActivityBind.
        /// </summary>
        Type parameterType = null;

        internal SqlParameterPropertyDescriptor(string propertyName, Type parameterType, Attribute[] attrs)
            : base(propertyName, attrs)
        {
            this.parameterType = parameterType;
        }

        public override string Description
        {
            get
            {
                return "The parameter to the Transact-SQL statement or stored procedure";
            }
        }

        public override string Category
        {
            get
            {
                return "SqlParameters";
            }
        }

        public override string DisplayName
        {
            get
            {
                return Name;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public override Type ComponentType
        {
            get
            {
                return typeof(SqlDatabase);
            }
        }

        public override Type PropertyType
        {
            get
            {
                if (parameterType != null)
                    return parameterType;

                return typeof(ActivityBind);
            }
        }

        /// <summary>
        /// Each access creates a new ActivityBindTypeConverter for the grid to use.
        /// </summary>
        public override TypeConverter Converter
        {
            get
            {
                return new ActivityBindTypeConverter();
            }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Returns false; the value is stored in the component's ParameterBindings collection
        /// rather than as a property of its own.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        /// <summary>
        /// The sequence is: announce the change, capture the old value, update the binding, and
        /// raise ValueChanged. OnComponentChanged is then always sent with the old and new values.
        /// A null component does nothing.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            if (component != null)
            {
                ISite site = MemberDescriptor.GetSite(component);
                IComponentChangeService changeService = null;
                if (site != null)
                    changeService = (IComponentChangeService)site.GetService(typeof(IComponentChangeService));


                if (changeService != null)
                    changeService.OnComponentChanging(component, this);

                object oldValue = GetValue(component);
                try
                {
                    WorkflowParameterBindingCollection parameters = GetParametersPropertyValue(component);

                    // If the component has no ParameterBindings property, nothing is stored, but
                    // ValueChanged and the change notifications still fire.
                    if (parameters != null)
                    {
                        // A null value removes the entry entirely, so GetValue then returns null.
                        if (value == null)
                            parameters.Remove(Name);
                        else
                        {
                            WorkflowParameterBinding parameterBinding = null;

                            // An existing binding for Name is reused; otherwise a new one is added
                            // to the collection before its value is set.
                            if (parameters.Contains(Name))
                                parameterBinding = parameters[Name];
                            else
                            {
                                parameterBinding = new WorkflowParameterBinding(Name);
                                parameters.Add(parameterBinding);
                            }
                            // An ActivityBind is stored as a binding and anything else as a
                            // literal; GetValue checks IsBindingSet first to mirror this.
                            if (value is ActivityBind)
                                parameterBinding.SetBinding(WorkflowParameterBinding.ValueProperty, value as ActivityBind);
                            else
                                parameterBinding.SetValue(WorkflowParameterBinding.ValueProperty, value);
                        }
                    }
                    
                    OnValueChanged(component, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Resetting value makes the finally block report the old value as the new one,
                    // and the exception is then rethrown.
                    value = oldValue;
                    throw;
                }
                finally
                {
                    if (changeService != null)
                        changeService.OnComponentChanged(component, this, oldValue, value);
                }
            }
        }

        /// <summary>
        /// Returns the binding if one is set, otherwise the literal value; it returns null when the
        /// collection or the entry is missing.
        /// </summary>
        public override object GetValue(object component)
        {
            WorkflowParameterBindingCollection parameters = GetParametersPropertyValue(component);

            if (parameters != null && parameters.Contains(Name))
            {
                if (parameters[Name].IsBindingSet(WorkflowParameterBinding.ValueProperty))
                    return parameters[Name].GetBinding(WorkflowParameterBinding.ValueProperty);
                else
                    return parameters[Name].GetValue(WorkflowParameterBinding.ValueProperty);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the component has no public instance property named ParameterBindings.
        /// </summary>
        static WorkflowParameterBindingCollection GetParametersPropertyValue(object component)
        {
            WorkflowParameterBindingCollection parameters = null;

            // The lookup requires a property of exactly type WorkflowParameterBindingCollection
            // with no index parameters; the value is then read through InvokeMember.
            MemberInfo member = component.GetType().GetProperty("ParameterBindings", BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.ExactBinding | BindingFlags.FlattenHierarchy, null, typeof(WorkflowParameterBindingCollection), new Type[0], new ParameterModifier[0]);

            if (member != null)
                parameters = component.GetType().InvokeMember("ParameterBindings", BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.ExactBinding | BindingFlags.FlattenHierarchy, null, component, new object[0], CultureInfo.InvariantCulture) as WorkflowParameterBindingCollection;

            return parameters;
        }
    }
}
