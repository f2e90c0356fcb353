using System;
using System.Threading;
using System.Workflow.Runtime;

/// <summary>
/// Runs the compiled invokethis workflow on the workflow runtime and waits for it to end.
/// </summary>
static class Program
{
    static int Main()
    {
        WorkflowRuntime workflowRuntime = new WorkflowRuntime();
        workflowRuntime.StartRuntime();
        AutoResetEvent waitHandle = new AutoResetEvent(false);
        Exception failure = null;
        workflowRuntime.WorkflowCompleted += delegate { waitHandle.Set(); };
        workflowRuntime.WorkflowTerminated += delegate(object sender, WorkflowTerminatedEventArgs e) { failure = e.Exception; waitHandle.Set(); };
        workflowRuntime.CreateWorkflow(typeof(invokethis)).Start();
        waitHandle.WaitOne();
        if (failure == null)
            return 0;
        Console.Error.WriteLine("Workflow terminated - " + failure.Message);
        return 1;
    }
}
