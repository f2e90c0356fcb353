// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.Runtime): the runtime with its
// services, workflow instances and their queues. Written from this repository's callers.
using System;
using System.Collections.Generic;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime.Hosting;
using System.Xml;

namespace System.Workflow.Runtime
{
    public class WorkflowEventArgs : EventArgs
    {
        private WorkflowInstance workflowInstance;

        internal WorkflowEventArgs(WorkflowInstance workflowInstance)
        {
            this.workflowInstance = workflowInstance;
        }

        public WorkflowInstance WorkflowInstance
        {
            get { return workflowInstance; }
        }
    }

    public class WorkflowCompletedEventArgs : WorkflowEventArgs
    {
        internal WorkflowCompletedEventArgs(WorkflowInstance workflowInstance)
            : base(workflowInstance)
        {
        }
    }

    public class WorkflowTerminatedEventArgs : WorkflowEventArgs
    {
        private Exception exception;

        internal WorkflowTerminatedEventArgs(WorkflowInstance workflowInstance, Exception exception)
            : base(workflowInstance)
        {
            this.exception = exception;
        }

        public Exception Exception
        {
            get { return exception; }
        }
    }

    public class WorkflowRuntime
    {
        private List<object> services = new List<object>();
        private DefaultWorkflowSchedulerService scheduler = new DefaultWorkflowSchedulerService();

        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;

        /// <summary>
        /// Does nothing in this stub; in WF3 StartRuntime starts the runtime's services, and
        /// CreateWorkflow calls it itself when the runtime has not been started.
        /// </summary>
        public void StartRuntime()
        {
        }

        /// <summary>
        /// Nothing to release: the runtime holds no threads of its own (see
        /// DefaultWorkflowSchedulerService).
        /// </summary>
        public void StopRuntime()
        {
        }

        /// <summary>
        /// The host's services, such as the interfaces marked ExternalDataExchange, found by type
        /// through every execution context.
        /// </summary>
        public void AddService(object service)
        {
            // A null service or the same service twice is added without a check, whereas WF3's
            // AddService throws for both.
            services.Add(service);
        }

        internal object GetService(Type serviceType)
        {
            foreach (object service in services)
                if (serviceType.IsInstanceOfType(service))
                    return service;
            return null;
        }

        /// <summary>
        /// Reads a workflow markup file and validates the workflow it describes.
        /// </summary>
        public WorkflowInstance CreateWorkflow(XmlReader workflowDefinitionReader)
        {
            return CreateWorkflow(new WorkflowMarkupSerializer().Deserialize(workflowDefinitionReader) as Activity);
        }

        /// <summary>
        /// Builds and validates a compiled workflow, such as a class whose constructor adds its
        /// activities.
        /// </summary>
        public WorkflowInstance CreateWorkflow(Type workflowType)
        {
            return CreateWorkflow((Activity)Activator.CreateInstance(workflowType));
        }

        private WorkflowInstance CreateWorkflow(Activity root)
        {
            if (root == null)
                throw new ArgumentException("The workflow definition has no root activity");
            new ValidationManager().ValidateWorkflow(root);
            return new WorkflowInstance(this, root, scheduler);
        }

        internal void OnCompleted(WorkflowInstance instance)
        {
            if (WorkflowCompleted != null)
                WorkflowCompleted(this, new WorkflowCompletedEventArgs(instance));
        }

        internal void OnTerminated(WorkflowInstance instance, Exception exception)
        {
            if (WorkflowTerminated != null)
                WorkflowTerminated(this, new WorkflowTerminatedEventArgs(instance, exception));
        }
    }

    /// <summary>
    /// One run of a workflow. Its work (starting, and each item put on a queue) is done one piece
    /// at a time on the scheduler's threads; an exception from an activity terminates it.
    /// </summary>
    public sealed class WorkflowInstance
    {
        private Guid instanceId = Guid.NewGuid();
        private WorkflowRuntime runtime;
        private Activity root;
        private WorkflowQueuingService queuingService;
        private DefaultWorkflowSchedulerService scheduler;
        private Queue<Action> work = new Queue<Action>();
        private bool running;
        private bool ended;

        internal WorkflowInstance(WorkflowRuntime runtime, Activity root, DefaultWorkflowSchedulerService scheduler)
        {
            this.runtime = runtime;
            this.root = root;
            this.scheduler = scheduler;
            queuingService = new WorkflowQueuingService(this);
        }

        public Guid InstanceId
        {
            get { return instanceId; }
        }

        public void Start()
        {
            Post(delegate
            {
                root.RunInitialize(ContextFor(root));
                new ActivityExecutionContext(this, root).ExecuteActivity(root);
            });
        }

        /// <summary>
        /// Puts an item on a named queue; its listeners and handlers are then called.
        /// </summary>
        public void EnqueueItem(IComparable queueName, object item, object pendingWork, object workItem)
        {
            // The pendingWork and workItem arguments are ignored, and a queue that does not exist
            // only fails inside the posted step, which terminates the instance; WF3's EnqueueItem
            // throws a QueueException to the caller instead.
            Post(delegate
            {
                WorkflowQueue queue = queuingService.GetWorkflowQueue(queueName);
                queue.Enqueue(item);
                queue.NotifyItemAvailable();
            });
        }

        internal object GetService(Type serviceType)
        {
            if (serviceType == typeof(WorkflowQueuingService))
                return queuingService;
            return runtime.GetService(serviceType);
        }

        /// <summary>
        /// The context handed to an activity's handlers; the root's when the handler is no
        /// activity's.
        /// </summary>
        internal ActivityExecutionContext ContextFor(object target)
        {
            Activity activity = target as Activity;
            return new ActivityExecutionContext(this, activity ?? root);
        }

        internal void Complete()
        {
            ended = true;
            root.RunUninitialize(ContextFor(root));
            runtime.OnCompleted(this);
        }

        private void Post(Action action)
        {
            lock (work)
            {
                work.Enqueue(action);
                if (running)
                    return;
                running = true;
            }
            scheduler.Schedule(Run);
        }

        private void Run()
        {
            while (true)
            {
                Action action;
                lock (work)
                {
                    if (work.Count == 0 || ended)
                    {
                        running = false;
                        return;
                    }
                    action = work.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // The exception goes straight to termination with no fault handlers run,
                    // unlike WF3, where FaultHandlersActivity branches of the enclosing activities
                    // can handle it first.
                    ended = true;
                    runtime.OnTerminated(this, e);
                }
            }
        }
    }

    public class QueueEventArgs : EventArgs
    {
        private IComparable queueName;

        internal QueueEventArgs(IComparable queueName)
        {
            this.queueName = queueName;
        }

        public IComparable QueueName
        {
            get { return queueName; }
        }
    }

    public class WorkflowQueuingService
    {
        private WorkflowInstance instance;
        private Dictionary<IComparable, WorkflowQueue> queues = new Dictionary<IComparable, WorkflowQueue>();

        internal WorkflowQueuingService(WorkflowInstance instance)
        {
            this.instance = instance;
        }

        public bool Exists(IComparable queueName)
        {
            return queues.ContainsKey(queueName);
        }

        public WorkflowQueue GetWorkflowQueue(IComparable queueName)
        {
            WorkflowQueue queue;
            if (!queues.TryGetValue(queueName, out queue))
                throw new InvalidOperationException("Queue " + queueName + " does not exist");
            return queue;
        }

        public WorkflowQueue CreateWorkflowQueue(IComparable queueName, bool transactional)
        {
            if (queues.ContainsKey(queueName))
                throw new InvalidOperationException("Queue " + queueName + " already exists");
            WorkflowQueue queue = new WorkflowQueue(instance, queueName);
            queues.Add(queueName, queue);
            return queue;
        }

        public void DeleteWorkflowQueue(IComparable queueName)
        {
            queues.Remove(queueName);
        }
    }

    public class WorkflowQueue
    {
        private WorkflowInstance instance;
        private IComparable queueName;
        private Queue<object> items = new Queue<object>();
        private List<IActivityEventListener<QueueEventArgs>> listeners = new List<IActivityEventListener<QueueEventArgs>>();

        /// <summary>
        /// Each handler is called with the execution context of the activity it belongs to.
        /// </summary>
        public event EventHandler<QueueEventArgs> QueueItemAvailable;

        internal WorkflowQueue(WorkflowInstance instance, IComparable queueName)
        {
            this.instance = instance;
            this.queueName = queueName;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object Dequeue()
        {
            return items.Dequeue();
        }

        internal void Enqueue(object item)
        {
            items.Enqueue(item);
        }

        public void RegisterForQueueItemAvailable(IActivityEventListener<QueueEventArgs> eventListener)
        {
            listeners.Add(eventListener);
        }

        public void UnregisterForQueueItemAvailable(IActivityEventListener<QueueEventArgs> eventListener)
        {
            listeners.Remove(eventListener);
        }

        internal void NotifyItemAvailable()
        {
            QueueEventArgs e = new QueueEventArgs(queueName);
            foreach (IActivityEventListener<QueueEventArgs> listener in listeners.ToArray())
                listener.OnEvent(instance.ContextFor(listener), e);
            if (QueueItemAvailable != null)
                foreach (EventHandler<QueueEventArgs> handler in QueueItemAvailable.GetInvocationList())
                    handler(instance.ContextFor(handler.Target), e);
        }
    }
}
