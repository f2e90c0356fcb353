/*
 * Loads a workflow from a XOML file, runs it in a new runtime of its own, and blocks the calling
 * thread until the workflow completes or terminates. The completed and terminated handlers share
 * state with Execute through the instance fields: the started instance's id, the wait event and
 * any failure. Validation errors raised while loading are joined into one exception message. A
 * termination is rethrown to the caller after the runtime has been stopped.
 */
using System;
using System.Text;
using System.Workflow.Runtime;
using System.Xml;
using System.IO;
using System.Threading;
using System.Workflow.ComponentModel.Compiler;

namespace WFBuild.Activities
{
    public class WorkflowExecutor
    {
        private AutoResetEvent waitHandle=null;
        private Guid wfGuid=Guid.Empty;
        private Exception ex;

        public void Execute(string fileName)
        {
            WorkflowRuntime workflowRuntime = new WorkflowRuntime();
            workflowRuntime.StartRuntime();
            workflowRuntime.WorkflowCompleted += new EventHandler<WorkflowCompletedEventArgs>(workflowRuntime_WorkflowCompleted);
            workflowRuntime.WorkflowTerminated += new EventHandler<WorkflowTerminatedEventArgs>(workflowRuntime_WorkflowTerminated);
            FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            XmlTextReader reader = new XmlTextReader(fileStream);
            // With no resolver, external entities and DTDs referenced in the markup are not
            // resolved while the file is read.
            reader.XmlResolver = null;
            WorkflowInstance instance = null;
            try
            {
                instance = workflowRuntime.CreateWorkflow(reader);
                
            }
            catch (WorkflowValidationFailedException ex)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("Validation failed:");
                foreach (ValidationError error in ex.Errors)
                    msg.AppendLine(error.ToString());
                // With two errors, the message is "Validation failed:" followed by each error on
                // its own line.
                throw new Exception(msg.ToString());
            }
            finally
            {
                // Closing the reader closes the file stream too.
                reader.Close();
                // A definition that could not be loaded leaves nothing for the runtime to run.
                if (instance == null) workflowRuntime.StopRuntime();
            }
            // The id and a fresh event are set before Start, so a handler that fires as soon as
            // the instance runs can match the instance and signal the event, and no failure from
            // an earlier call is left behind.
            wfGuid = instance.InstanceId;
            waitHandle = new AutoResetEvent(false); 
            ex = null;
            instance.Start();
            waitHandle.WaitOne();
            workflowRuntime.StopRuntime();
            if (ex!=null) throw ex;
        }

        void workflowRuntime_WorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
        {
            if (e.WorkflowInstance.InstanceId == wfGuid)
            {
                // Only the message of the termination cause is kept; ex is assigned before the
                // event is set, so Execute sees the failure when it wakes.
                ex=new Exception("Workflow terminated - "+e.Exception.Message);
                waitHandle.Set();
            }
        }

        void workflowRuntime_WorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
        {
            if (e.WorkflowInstance.InstanceId == wfGuid)// Start the event handler only if that workflow was started from here
            {
                waitHandle.Set();
            }
        }
    }
}
