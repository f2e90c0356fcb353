/*
 * Top-level sequential workflow that holds the workflow's variables, subject and display name.
 * While it runs, it owns the workflow queue named by Constants.GetWorkflowDataQueue. Whenever
 * something is enqueued there, it removes the item and sends the current variables to the host
 * through ISendData. The Variable indexer and ApplyVariableChanges read and write the same
 * Variables array by name, so the host sees those edits on its next request.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;

namespace ProcessMapping.Activities
{
    public class SequentialActivity : SequentialWorkflowActivity, ITopLevelActivity, IDisplayName
    {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("The variables available in this workflow")]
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
        /// Created once per instance; it reads Variables on every access, so it follows any later
        /// replacement of the array.
        /// </summary>
        private VariableIndexer varIndexer;

        public SequentialActivity()
            : base()
        {
            varIndexer = new VariableIndexer(this);
        }

        /// <summary>
        /// Base initialization comes first; then the queue is created or reused and the handler is
        /// attached, so the host can post requests as soon as the workflow is initialized.
        /// </summary>
        protected override void Initialize(IServiceProvider provider)
        {
            base.Initialize(provider);
            WorkflowQueue queue = ActivityHelper.CreateWorkflowQueue(provider, Constants.GetWorkflowDataQueue);
            queue.QueueItemAvailable += new EventHandler<QueueEventArgs>(queue_QueueItemAvailable);
        }

        /// <summary>
        /// Removes the queue after base cleanup, so no further data requests reach this instance.
        /// </summary>
        protected override void Uninitialize(IServiceProvider provider)
        {
            base.Uninitialize(provider);
            ActivityHelper.DeleteWorkflowQueue(provider, Constants.GetWorkflowDataQueue);
        }

        /// <summary>
        /// The queued item is taken off and ignored; only its arrival matters.
        /// </summary>
        void queue_QueueItemAvailable(object sender, QueueEventArgs e)
        {
            // Fetches the queue by the event's name and takes the item off so items do not pile
            // up; the sender also serves as the provider for the ISendData lookup.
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
        /// Writes the pairs in array order. An unknown name throws ActivityException, and the pairs
        /// before it stay written.
        /// </summary>
        public void ApplyVariableChanges(NameValue[] variables)
        {
            this.varIndexer.ApplyVariableChanges(variables);
        }
        #region "Subject"
        public static DependencyProperty SubjectProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Subject", typeof(string), typeof(SequentialActivity));

        [Description("The workflow's subject")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Subject
        {
            get
            {
                return ((string)(base.GetValue(SequentialActivity.SubjectProperty)));
            }
            set
            {
                base.SetValue(SequentialActivity.SubjectProperty, value);
            }
        }
        #endregion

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
        
        /// <summary>
        /// Keeping Variables in a DependencyProperty lets the array be set in the designer and
        /// serialized with the workflow definition.
        /// </summary>
        public static DependencyProperty VariablesProperty = DependencyProperty.Register("Variables", typeof(NameValue[]), typeof(SequentialActivity));
    }
}
