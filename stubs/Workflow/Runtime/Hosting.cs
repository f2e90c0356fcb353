// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.Runtime.Hosting): the service
// that runs workflow instances' work on the thread pool. Written from this repository's callers.
using System;
using System.Threading;

namespace System.Workflow.Runtime.Hosting
{
    public class DefaultWorkflowSchedulerService
    {
        internal void Schedule(Action callback)
        {
            ThreadPool.QueueUserWorkItem(delegate { callback(); });
        }
    }
}
