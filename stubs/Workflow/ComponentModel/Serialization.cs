// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel.Serialization):
// the reader of workflow markup (.xoml). Written from this repository's callers.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Workflow.ComponentModel.Serialization
{
    /// <summary>
    /// Builds activities from markup: an element names an activity type, x:Name its name, other
    /// attributes its properties ("{ActivityBind name,Path=Property}" binds a dependency
    /// property), and child elements its child activities.
    /// </summary>
    public class WorkflowMarkupSerializer
    {
        private const string WorkflowNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/workflow";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly Regex BindPattern = new Regex(@"^\{ActivityBind\s+([^,}\s]+)\s*(?:,\s*Path=([^}\s]+)\s*)?\}$");

        /// <summary>
        /// Markup errors are thrown here as XmlException; the WF3 serializer reports them as
        /// WorkflowMarkupSerializationException.
        /// </summary>
        public object Deserialize(XmlReader reader)
        {
            XmlDocument document = new XmlDocument();
            document.Load(reader);
            return ReadActivity(document.DocumentElement);
        }

        private Activity ReadActivity(XmlElement element)
        {
            Type type = ResolveType(element);
            Activity activity = (Activity)Activator.CreateInstance(type);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.Prefix == "xmlns" || attribute.Name == "xmlns")
                    continue;
                if (attribute.NamespaceURI == XamlNamespace)
                {
                    if (attribute.LocalName == "Name")
                        activity.Name = attribute.Value;
                    continue;
                }
                SetProperty(activity, attribute.LocalName, attribute.Value);
            }
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;
                CompositeActivity composite = activity as CompositeActivity;
                if (composite == null)
                    throw new XmlException(element.Name + " cannot hold child activities");
                composite.Activities.Add(ReadActivity(child));
            }
            return activity;
        }

        private static Type ResolveType(XmlElement element)
        {
            Type type = null;
            string uri = element.NamespaceURI;
            if (uri == WorkflowNamespace)
            {
                // Only the assembly that holds Activity is searched for types in the workflow
                // namespace, whereas WF3 maps that namespace to types in several assemblies
                // through XmlnsDefinition attributes.
                Assembly workflowAssembly = typeof(Activity).Assembly;
                type = workflowAssembly.GetType("System.Workflow.Activities." + element.LocalName)
                    ?? workflowAssembly.GetType("System.Workflow.ComponentModel." + element.LocalName);
            }
            else if (uri.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string[] parts = uri.Substring("clr-namespace:".Length).Split(';');
                string typeName = parts[0] + "." + element.LocalName;
                if (parts.Length > 1 && parts[1].StartsWith("Assembly=", StringComparison.Ordinal))
                    type = Assembly.Load(parts[1].Substring("Assembly=".Length)).GetType(typeName);
                else
                    type = typeof(Activity).Assembly.GetType(typeName);
            }
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
                throw new XmlException("Cannot find the activity type " + element.LocalName + " in " + uri);
            return type;
        }

        private static void SetProperty(Activity activity, string name, string text)
        {
            PropertyInfo property = activity.GetType().GetProperty(name);
            if (property == null)
                throw new XmlException(activity.GetType().Name + " has no property " + name);
            Match bind = BindPattern.Match(text);
            if (bind.Success)
            {
                DependencyProperty dependencyProperty = DependencyProperty.FromName(name, activity.GetType());
                if (dependencyProperty == null)
                    throw new XmlException(name + " is not a dependency property, so it cannot be bound");
                activity.SetBinding(dependencyProperty, new ActivityBind(bind.Groups[1].Value, bind.Groups[2].Success ? bind.Groups[2].Value : null));
                return;
            }
            object value = text;
            if (property.PropertyType != typeof(string))
                value = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text);
            property.SetValue(activity, value, null);
        }
    }
}
