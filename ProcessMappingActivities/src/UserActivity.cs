/*
 * A workflow activity that waits for UserActivityData items that the host places on a queue named
 * after the activity's QualifiedName. A Start item sends the visible variables and their usage to
 * the host through ISendData and keeps the activity executing. A Submit item checks required
 * variables and sends the validation text back; when that text is empty, it applies the editable
 * values to the root ITopLevelActivity and closes. A Cancel item closes immediately. The first
 * item is read in Execute, later items through the QueueItemAvailable handler, and IEventActivity
 * lets a parent listen on the same queue.
 */
using System;
using System.Collections.Generic;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Drawing;
using System.Workflow.Activities;

namespace ProcessMapping.Activities
{
    [ToolboxBitmap(typeof(UserActivity), "Resources.form_blue.png")]
    [Designer(typeof(ActivityDesigner))]
    [ActivityValidatorAttribute(typeof(UserActivityValidator))]
    public class UserActivity: Activity, IEventActivity, IDisplayName
    {
        /// <summary>
        /// Form, UserRoles and VariableUsage are backed by dependency properties, while DisplayName
        /// uses a plain field.
        /// </summary>
        public static DependencyProperty FormProperty = DependencyProperty.Register("Form", typeof(string), typeof(UserActivity));
        [Description("The form to be displayed when the user initiates the activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Form
        {
            get { return (string)GetValue(FormProperty); }
            set { SetValue(FormProperty, value); }
        }
        public static DependencyProperty UserRolesProperty = DependencyProperty.Register("UserRoles", typeof(string[]), typeof(UserActivity));
        [Browsable(true)]
        [Description("The roles who will have access to this activity")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string[] UserRoles
        {
            get { return (string[])GetValue(UserRolesProperty); }
            set { SetValue(UserRolesProperty, value); }
        }

        private string displayName;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("The name of this activity as it will be displayed to the user")]
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }
        
        public static DependencyProperty VariableUsageProperty = DependencyProperty.Register("VariableUsage", typeof(VariableUsageItem[]), typeof(UserActivity));
        [Description("The variables usage for this activity")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public VariableUsageItem[] VariableUsage
        {
            get { return (VariableUsageItem[])GetValue(VariableUsageProperty); }
            set { SetValue(VariableUsageProperty, value); }
        }

        /// <summary>
        /// Finds the first entry with an exactly matching name, so any later duplicates for that
        /// name are ignored.
        /// </summary>
        public VariableUsage UsageForVariable(string variableName)
        {
            if (VariableUsage != null)
            {
                for (int i = 0; i < VariableUsage.Length; i++)
                {
                    if (VariableUsage[i].Name == variableName)
                        return VariableUsage[i].Usage;
                }
            }
            //if nothing is explicitly specified for a variable, then the default behavior is hiding it
            return ProcessMapping.Activities.VariableUsage.Hidden;
        }

        /// <summary>
        /// Returns null when no queue exists under QueueName. The provider must supply a
        /// WorkflowQueuingService.
        /// </summary>
        private WorkflowQueue GetWorkflowQueue(IServiceProvider provider)
        {
            WorkflowQueuingService queueingService = provider.GetService(typeof(WorkflowQueuingService)) as WorkflowQueuingService;
            if (queueingService.Exists(QueueName))
                return queueingService.GetWorkflowQueue(QueueName);
            return null;
        }

        /// <summary>
        /// The queue is created at initialization so the host can enqueue items before Execute
        /// runs.
        /// </summary>
        protected override void Initialize(IServiceProvider provider)
        {
            EnsureQueueExists(provider);
        }

        /// <summary>
        /// Deletes the queue through ActivityHelper when the activity is uninitialized.
        /// </summary>
        protected override void Uninitialize(IServiceProvider provider)
        {
            ActivityHelper.DeleteWorkflowQueue(provider, QueueName);
        }

        private WorkflowQueue EnsureQueueExists(IServiceProvider provider)
        {
            WorkflowQueue queue = GetWorkflowQueue(provider);
            if (queue == null)
            {
                queue = ActivityHelper.CreateWorkflowQueue(provider, QueueName);
            }
            return queue;
        }

        /// <summary>
        /// The host must enqueue items under this name, which is the activity's QualifiedName.
        /// </summary>
        [Browsable(false)]
        public IComparable QueueName
        {
            get
            {
                return QualifiedName;
            }
        }

        /// <summary>
        /// Creates the queue if it is missing, so a parent's registration always has a queue to
        /// attach to.
        /// </summary>
        public void Subscribe(ActivityExecutionContext parentContext, IActivityEventListener<QueueEventArgs> parentEventHandler)
        {
            WorkflowQueue queue = EnsureQueueExists(parentContext);

            queue.RegisterForQueueItemAvailable(parentEventHandler);
        }

        /// <summary>
        /// If the queue no longer exists, there is nothing to unregister, and the call does
        /// nothing.
        /// </summary>
        public void Unsubscribe(ActivityExecutionContext parentContext, IActivityEventListener<QueueEventArgs> parentEventHandler)
        {
            //Unregister the event
            WorkflowQueue queue = GetWorkflowQueue(parentContext);
            if (queue != null)
                queue.UnregisterForQueueItemAvailable(parentEventHandler);
        }


        /// <summary>
        /// A missing or empty queue yields a Start action with null data, so an Execute call with
        /// nothing queued behaves as Start.
        /// </summary>
        private UserActivityData GetData(ActivityExecutionContext executionContext)
        {
            WorkflowQueue queue = GetWorkflowQueue(executionContext);
            if (queue != null)
            {
                // Takes one item per call; any further items stay queued for later notifications.
                if (queue.Count > 0)
                    return (UserActivityData)queue.Dequeue();
                return new UserActivityData(UserActivityAction.Start, null);
            }
            return new UserActivityData(UserActivityAction.Start, null);
        }

        /// <summary>
        /// Data is sent only when an ISendData service exists and the root implements
        /// ITopLevelActivity. For example, with variables A, B and C, where A is Required, B is
        /// Hidden and C is unlisted, only A's value is sent, and the usage list holds only A.
        /// </summary>
        private void StartActivity(ActivityExecutionContext executionContext)
        {
            ISendData service = (ISendData)executionContext.GetService(typeof(ISendData));
            if (service != null)
            {
                Activity top = GetTopLevelParent();
                ActivityData data = new ActivityData();
                data.DisplayName = DisplayName;
                if (top is ITopLevelActivity)
                {
                    List<NameValue> variableValues = new List<NameValue>();
                    NameValue[] variables = ((ITopLevelActivity)top).Variables;
                    if (variables != null)
                    {
                        for (int i = 0; i < variables.Length; i++)
                        {
                            //hide hidden variables
                            if (UsageForVariable(variables[i].Name) != ProcessMapping.Activities.VariableUsage.Hidden)
                            {
                                variableValues.Add(variables[i]);
                            }
                        }
                    }
                    data.VariableValues = variableValues.ToArray();
                    //remove variables which are marked as Hidden from the list
                    List<VariableUsageItem> vusage = new List<VariableUsageItem>();
                    // Usage entries are filtered independently of the variable list, so a
                    // non-hidden entry naming an unknown variable is still sent.
                    if (this.VariableUsage != null)
                    {
                        for (int i = 0; i < this.VariableUsage.Length; i++)
                        {
                            if (this.VariableUsage[i].Usage != ProcessMapping.Activities.VariableUsage.Hidden)
                                vusage.Add(this.VariableUsage[i]);
                        }
                    }
                    data.VariableUsage = vusage.ToArray();
                    service.SendDataToHost(data);
                }
            }
        }

        /// <summary>
        /// Builds one "X is required\n" line for each Required variable that is absent or has an
        /// empty value. Edits are applied only when no lines were added. The validation text is
        /// always sent to the host, where an empty string means success.
        /// </summary>
        private string SubmitActivity(ActivityExecutionContext executionContext, NameValue[] data)
        {
            string validation = "";

            if (VariableUsage != null)
            {
                for (int i = 0; i < VariableUsage.Length; i++)
                {
                    VariableUsageItem usage = VariableUsage[i];
                    if (usage.Usage == ProcessMapping.Activities.VariableUsage.Required)
                    {
                        bool provided = false;
                        for (int j = 0; j < data.Length; j++)
                        {
                            NameValue nv = data[j];
                            if (nv.Name == usage.Name)
                            {
                                // A Required variable named Name that is submitted as "" produces
                                // "Name is required\n"; provided is still set, so the check after
                                // the loop does not add a second line.
                                if (string.IsNullOrEmpty(nv.Value)) validation += usage.Name + " is required\n";
                                provided = true;
                                break;
                            }
                        }
                        if (!provided) validation += usage.Name + " is required\n";
                    }
                }
            }
            
            //apply changes to the variables this activity allows to be edited
            if (validation == "")
            {
                // Only Optional and Required variables are applied; submitted values for ReadOnly,
                // Hidden or unlisted variables are dropped.
                Activity top = GetTopLevelParent();
                if (top is ITopLevelActivity)
                {
                    List<NameValue> changes = new List<NameValue>();
                    for (int j = 0; j < data.Length; j++)
                    {
                        ProcessMapping.Activities.VariableUsage usage = UsageForVariable(data[j].Name);
                        if (usage == ProcessMapping.Activities.VariableUsage.Optional || usage == ProcessMapping.Activities.VariableUsage.Required)
                            changes.Add(data[j]);
                    }
                    ((ITopLevelActivity)top).ApplyVariableChanges(changes.ToArray());
                }
            }

            //send back validation results
            ISendData service = (ISendData)executionContext.GetService(typeof(ISendData));
            if (service != null)
            {
                service.SendDataToHost(validation);
            }

            return validation;
        }

        /// <summary>
        /// Returning Executing keeps the activity open until the QueueItemAvailable handler calls
        /// CloseActivity.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            UserActivityData data = GetData(executionContext);
            switch (data.Action)
            {
                case UserActivityAction.Start:
                    StartActivity(executionContext);
                    WorkflowQueue queue = EnsureQueueExists(executionContext);
                    // Later Submit or Cancel items arrive through this handler rather than through
                    // Execute.
                    queue.QueueItemAvailable += new EventHandler<QueueEventArgs>(queue_QueueItemAvailable);
                    return ActivityExecutionStatus.Executing;
                case UserActivityAction.Submit:
                    // A failed Submit has already sent its validation text to the host; the
                    // activity subscribes again and keeps waiting for another item.
                    if (SubmitActivity(executionContext, (NameValue[])data.Data)=="")
                        return ActivityExecutionStatus.Closed;
                    queue = EnsureQueueExists(executionContext);
                    queue.QueueItemAvailable += new EventHandler<QueueEventArgs>(queue_QueueItemAvailable);
                    return ActivityExecutionStatus.Executing;
                case UserActivityAction.Cancel:
                    return ActivityExecutionStatus.Closed;
                default:
                    throw new ActivityException("Unrecognised activity action - " + data.Action.ToString());
            }
        }

        /// <summary>
        /// The sender is used as the execution context for reading the item and closing the
        /// activity.
        /// </summary>
        void queue_QueueItemAvailable(object sender, QueueEventArgs e)
        {
            ActivityExecutionContext executionContext = sender as ActivityExecutionContext;
            UserActivityData data = GetData(executionContext);
            switch (data.Action)
            {
                // A Start item arriving here is still dequeued, so it is consumed without sending
                // data again.
                case UserActivityAction.Start:
                    //do nothing, the action has already taken place in execute
                    break;
                case UserActivityAction.Submit:
                    if (SubmitActivity(executionContext, (NameValue[])data.Data) == "")
                        executionContext.CloseActivity();
                    break;
                case UserActivityAction.Cancel:
                    executionContext.CloseActivity();
                    break;
                default:
                    throw new ActivityException("Unrecognised activity action - " + data.Action.ToString());
            }
        }

        /// <summary>
        /// Follows Parent links to the root and returns this activity when it has no parent.
        /// </summary>
        internal Activity GetTopLevelParent()
        {
            Activity parent = this;
            while (parent.Parent != null) parent = parent.Parent;
            return parent;
        }
    }
}
