/*
 * Workflow step that raises an alert. The message, the roles that get it on their To Do and Watch
 * lists, and the form to open are held as dependency properties. Execute passes them, with a
 * display name, to the host's IAddAlert service and then completes in the same call. The step
 * never waits for anyone to act on the alert.
 */
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;

namespace ProcessMapping.Activities
{
    [Designer(typeof(ActivityDesigner))]
    [ToolboxBitmap(typeof(AlertActivity),"Resources.bell.png")]
    [ActivityValidator(typeof(AlertActivityValidator))]
    public class AlertActivity : Activity, IDisplayName
    {
        [Description("The alert message")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Message
        {
            get
            {
                return (string)base.GetValue(AlertActivity.MessageProperty);
            }
            set
            {
                base.SetValue(AlertActivity.MessageProperty, value);
            }
        }

        /// <summary>
        /// As a DependencyProperty, Message lives in the activity's property store and can be bound
        /// in the designer; the accessors above read and write it there.
        /// </summary>
        public static DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(AlertActivity));

        [Description("The roles who will see this alert on their To Do list")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]        
        public string[] ToDoRoles 
        {
            get
            {
                return (string[])base.GetValue(AlertActivity.ToDoRolesProperty);
            }
            set
            {
                base.SetValue(AlertActivity.ToDoRolesProperty, value);                
            }
        }

        /// <summary>
        /// Null and empty role arrays are both passed to IAddAlert unchanged; this class adds no
        /// check of its own.
        /// </summary>
        public static DependencyProperty ToDoRolesProperty = DependencyProperty.Register("ToDoRoles", typeof(string[]), typeof(AlertActivity));

        [Description("The roles who will see this alert on their Watch list")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]   
        public string[] WatchRoles
        {
            get
            {
                return (string[])base.GetValue(AlertActivity.WatchRolesProperty);
            }
            set
            {
                base.SetValue(AlertActivity.WatchRolesProperty, value);
            }
        }

        public static DependencyProperty WatchRolesProperty = DependencyProperty.Register("WatchRoles", typeof(string[]), typeof(AlertActivity));

        [Description("The form to be displayed when the user views the workflow item")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Form
        {
            get
            {
                return (string)base.GetValue(FormProperty);
            }
            set
            {
                base.SetValue(FormProperty, value);
            }
        }

        public static DependencyProperty FormProperty = DependencyProperty.Register("Form", typeof(string), typeof(AlertActivity));

        /// <summary>
        /// Runs synchronously: the alert is handed to the host and the activity closes in the same
        /// call, so the workflow moves straight on.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // When the host has registered no IAddAlert service, the alert is skipped and the
            // activity still completes.
            IAddAlert addAlert = (IAddAlert)executionContext.GetService(typeof(IAddAlert));

            if (addAlert != null)
            {
                string displayName = this.DisplayName;

                // Falls back to QualifiedName when DisplayName is null or empty. For example,
                // DisplayName "" with QualifiedName "alertActivity1" sends "alertActivity1".
                if(string.IsNullOrEmpty(this.DisplayName))
                    displayName = this.QualifiedName;

                addAlert.AddAlerts(this.Message, this.ToDoRoles, this.WatchRoles, this.Form, displayName);
            }

            // The base Activity.Execute returns Closed, which marks this step finished.
            return base.Execute(executionContext);
        }

        /// <summary>
        /// A plain field rather than a DependencyProperty, so unlike Message this value cannot be
        /// bound to another activity's value.
        /// </summary>
        private string displayName;

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }
    }
}
