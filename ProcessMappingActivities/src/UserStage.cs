/*
 * Defines a stage activity that posts alerts while it runs and withdraws them when it closes.
 * Execute asks the execution context for an IAddAlert service. If one is registered, it passes the
 * message, both role lists, the form and the display name, then hands control to the base stage.
 * OnClosed asks the provider for the same service and removes the alerts, so the alerts last only
 * as long as the activity is open. With no service registered, both steps do nothing.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Workflow.ComponentModel.Compiler;
using System.Drawing;

namespace ProcessMapping.Activities
{
    [ToolboxBitmap(typeof(UserStage), "Resources.user1.png")]
    [ActivityValidator(typeof(UserStageValidator))]
    public class UserStage : StageActivity
    {
        #region Dependency properties
        /// <summary>
        /// Each value is kept in a dependency property, so it can be bound or set per workflow and
        /// is read when Execute runs.
        /// </summary>
        public static DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(UserStage));

        public static DependencyProperty ToDoRolesProperty =
            DependencyProperty.Register("ToDoRoles", typeof(string[]), typeof(UserStage));

        public static DependencyProperty WatchRolesProperty =
            DependencyProperty.Register("WatchRoles", typeof(string[]), typeof(UserStage));

        public static DependencyProperty FormProperty =
            DependencyProperty.Register("Form", typeof(string), typeof(UserStage));

        #endregion

        #region Properties

        [Description("The alert message")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        [Description("The roles who will see this alert on their To Do list")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string[] ToDoRoles
        {
            get { return (string[])GetValue(ToDoRolesProperty); }
            set { SetValue(ToDoRolesProperty, value); }
        }

        [Description("The roles who will see this alert on their Watch list")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string[] WatchRoles
        {
            get { return (string[])GetValue(WatchRolesProperty); }
            set { SetValue(WatchRolesProperty, value); }
        }

        [Description("The form to be displayed when the user views the workflow item")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Form
        {
            get { return (string)GetValue(FormProperty); }
            set { SetValue(FormProperty, value); }
        }

        #endregion

        #region Activity methods

        /// <summary>
        /// Execute this activity – called when a pass thru the rule engine reaches this node
        /// </summary>
        /// <param name="executionContext"></param>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Add alerts
            IAddAlert addAlert = (IAddAlert)executionContext.GetService(typeof(IAddAlert));
            if (addAlert != null)
            {
                // Values are read at this moment, so bound values in effect now are what the
                // service receives; null role lists or strings are passed through unchanged.
                addAlert.AddAlerts(Message, ToDoRoles, WatchRoles, Form, DisplayName);
            }

            return base.Execute(executionContext);
        }


        /// <summary>
        /// Runs when the activity closes, pairing with the alerts added in Execute.
        /// </summary>
        protected override void OnClosed(IServiceProvider provider)
        {
            // Remove all the alerts
            IAddAlert addAlert = (IAddAlert)provider.GetService(typeof(IAddAlert));
            if (addAlert != null)
            {
                // RemoveAlerts takes no arguments, so the service decides which alerts go, not
                // this activity's roles or message.
                addAlert.RemoveAlerts();
            }

            base.OnClosed(provider);
        }
        
        #endregion
    }
}
