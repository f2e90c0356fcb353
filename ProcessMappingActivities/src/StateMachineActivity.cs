/*
 * Top-level state-machine workflow carrying the workflow's variables, subject and display name.
 * For its whole life it owns the workflow queue named by Constants.GetWorkflowDataQueue. Each
 * enqueued item is treated as a request for data and answered by sending the current variables to
 * the host through ISendData. The Variable indexer and ApplyVariableChanges give read and write
 * access by name to the same Variables array.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Workflow.Activities;

namespace ProcessMapping.Activities
{
    public class StateMachineActivity : StateMachineWorkflowActivity, ITopLevelActivity, IDisplayName
    {
        [Description("The variables available in this workflow")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public NameValue[] Variables
        {
            get
            {
                return (NameValue[])base.GetValue(VariablesProperty);
            }
            set
            {
                base.SetValue(VariablesProperty, value);
            }
        }

        /// <summary>
        /// Variables lives in this DependencyProperty, so it can be set in the designer and saved
        /// with the workflow definition.
        /// </summary>
        public static DependencyProperty VariablesProperty = DependencyProperty.Register("Variables", typeof(NameValue[]), typeof(StateMachineActivity));

        /// <summary>
        /// Built in the constructor around this instance; it looks up Variables on each access
        /// rather than caching the array.
        /// </summary>
        private VariableIndexer varIndexer;

        public StateMachineActivity()
            : base()
        {
            varIndexer = new VariableIndexer(this);
        }

        /// <summary>
        /// Sets up the queue after base initialization, reusing an existing queue of that name
        /// instead of creating a second one.
        /// </summary>
        protected override void Initialize(IServiceProvider provider)
        {
            base.Initialize(provider);
            WorkflowQueue queue = ActivityHelper.CreateWorkflowQueue(provider, Constants.GetWorkflowDataQueue);
            queue.QueueItemAvailable += new EventHandler<QueueEventArgs>(queue_QueueItemAvailable);
        }

        /// <summary>
        /// Deleting the queue ends data requests for this instance; the delete is skipped when the
        /// queue is already gone.
        /// </summary>
        protected override void Uninitialize(IServiceProvider provider)
        {
            base.Uninitialize(provider);
            ActivityHelper.DeleteWorkflowQueue(provider, Constants.GetWorkflowDataQueue);
        }

        /// <summary>
        /// The sender is used as the service provider for finding ISendData; the queued item itself
        /// is taken off and ignored.
        /// </summary>
        void queue_QueueItemAvailable(object sender, QueueEventArgs e)
        {
            // Taking the item off stops requests from accumulating; each arriving item produces at
            // most one reply.
            ActivityHelper.CreateWorkflowQueue(sender as IServiceProvider, e.QueueName).Dequeue();
            ActivityHelper.SendWorkflowDataToClient(sender as IServiceProvider, this);
        }

        [Browsable(false)]
        public VariableIndexer Variable
        {
            get
            {
                return this.varIndexer;
            }
        }

        /// <summary>
        /// Writes each pair through the indexer in array order. A name missing from Variables
        /// throws ActivityException after the earlier pairs are already written.
        /// </summary>
        public void ApplyVariableChanges(NameValue[] variables)
        {
            this.varIndexer.ApplyVariableChanges(variables);
        }

        private string displayName;

        [Description("The name of this workflow as it will be displayed to the user")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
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
        #region "Subject"
        /// <summary>
        /// Subject is registered against this class, separately from SequentialActivity's
        /// registration of the same name.
        /// </summary>
        public static DependencyProperty SubjectProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Subject", typeof(string), typeof(StateMachineActivity));

        [Description("The workflow's subject")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Subject
        {
            get
            {
                return ((string)(base.GetValue(StateMachineActivity.SubjectProperty)));
            }
            set
            {
                base.SetValue(StateMachineActivity.SubjectProperty, value);
            }
        }
        #endregion
    }
}
