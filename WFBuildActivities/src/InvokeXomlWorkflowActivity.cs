/*
 * Workflow step that runs another workflow defined in a XOML file and blocks until that workflow
 * finishes. WorkflowExecutor starts a separate runtime for it and rethrows any failure, which then
 * surfaces from this step.
 */
using System.Workflow.Runtime;
using System.Workflow.ComponentModel;

namespace WFBuild.Activities
{
    public class InvokeXomlWorkflowActivity : Activity
    {
        private string xomlFile;

        public string XomlFile
        {
            get
            {
                return xomlFile;
            }
            set
            {
                xomlFile = value;
            }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            WorkflowExecutor we = new WorkflowExecutor();
            we.Execute(xomlFile);
            return ActivityExecutionStatus.Closed;
        }
    }
}
