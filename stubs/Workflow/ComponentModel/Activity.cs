// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel): activities,
// composites that run their children in order, execution contexts and parameter bindings.
// Written from this repository's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Workflow.Runtime;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus
    {
        Initialized,
        Executing,
        Canceling,
        Closing,
        Compensating,
        Faulting,
        Closed
    }

    public interface IActivityEventListener<T> where T : EventArgs
    {
        void OnEvent(object sender, T e);
    }

    public class Activity : DependencyObject
    {
        private string name;
        private CompositeActivity parent;
        internal ActivityExecutionStatus status = ActivityExecutionStatus.Initialized;

        public Activity()
        {
            name = GetType().Name;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string QualifiedName
        {
            get { return name; }
        }

        public CompositeActivity Parent
        {
            get { return parent; }
            internal set { parent = value; }
        }

        internal override Activity RootActivity
        {
            get
            {
                Activity root = this;
                while (root.Parent != null) root = root.Parent;
                return root;
            }
        }

        /// <summary>
        /// This activity or the first one under it, in document order, with that name.
        /// </summary>
        public Activity GetActivityByName(string activityName)
        {
            foreach (Activity activity in Descendants())
                if (activity.Name == activityName)
                    return activity;
            return null;
        }

        internal IEnumerable<Activity> Descendants()
        {
            yield return this;
            CompositeActivity composite = this as CompositeActivity;
            if (composite != null)
                foreach (Activity child in composite.Activities)
                    foreach (Activity activity in child.Descendants())
                        yield return activity;
        }

        protected virtual void Initialize(IServiceProvider provider)
        {
        }

        protected virtual void Uninitialize(IServiceProvider provider)
        {
        }

        protected virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        protected virtual void OnClosed(IServiceProvider provider)
        {
        }

        internal void RunInitialize(IServiceProvider provider) { Initialize(provider); }
        internal void RunUninitialize(IServiceProvider provider) { Uninitialize(provider); }
        internal ActivityExecutionStatus RunExecute(ActivityExecutionContext context) { return Execute(context); }
        internal void RunOnClosed(IServiceProvider provider) { OnClosed(provider); }
    }

    /// <summary>
    /// Runs its children one after another and closes after the last one.
    /// </summary>
    public class CompositeActivity : Activity
    {
        private ActivityCollection activities;
        private bool canModifyActivities;

        public CompositeActivity()
        {
            activities = new ActivityCollection(this);
        }

        public ActivityCollection Activities
        {
            get { return activities; }
        }

        /// <summary>
        /// The flag is stored but never checked, so ActivityCollection accepts changes whether or
        /// not it is set. The framework throws when Activities is changed while CanModifyActivities
        /// is false.
        /// </summary>
        protected bool CanModifyActivities
        {
            get { return canModifyActivities; }
            set { canModifyActivities = value; }
        }

        /// <summary>
        /// The runtime initializes the root only; each composite initializes its children.
        /// </summary>
        protected override void Initialize(IServiceProvider provider)
        {
            foreach (Activity child in activities)
                child.RunInitialize(provider);
        }

        protected override void Uninitialize(IServiceProvider provider)
        {
            foreach (Activity child in activities)
                child.RunUninitialize(provider);
        }

        /// <summary>
        /// Every composite in this stub runs its children one after another. In the framework that
        /// belongs to SequenceActivity, and a plain CompositeActivity does not start its children
        /// by itself.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (activities.Count == 0)
                return ActivityExecutionStatus.Closed;
            executionContext.ExecuteActivity(activities[0]);
            return ActivityExecutionStatus.Executing;
        }

        /// <summary>
        /// Called with this activity's context once a child has closed.
        /// </summary>
        internal virtual void OnChildClosed(ActivityExecutionContext executionContext, Activity child)
        {
            int next = activities.IndexOf(child) + 1;
            if (next < activities.Count)
                executionContext.ExecuteActivity(activities[next]);
            else
                executionContext.CloseActivity();
        }
    }

    public sealed class ActivityCollection : Collection<Activity>
    {
        private CompositeActivity owner;

        internal ActivityCollection(CompositeActivity owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// Gives an activity the services of its workflow instance and lets it, or the runtime, run and
    /// close activities.
    /// </summary>
    public sealed class ActivityExecutionContext : IServiceProvider
    {
        private WorkflowInstance instance;
        private Activity activity;

        internal ActivityExecutionContext(WorkflowInstance instance, Activity activity)
        {
            this.instance = instance;
            this.activity = activity;
        }

        public Activity Activity
        {
            get { return activity; }
        }

        public object GetService(Type serviceType)
        {
            return instance.GetService(serviceType);
        }

        /// <summary>
        /// The child's Execute runs at once on the caller's stack, and the child is closed right
        /// away if Execute returns Closed, so a whole chain of children can run inside this one
        /// call. The framework instead queues the work on the workflow scheduler and returns.
        /// </summary>
        internal void ExecuteActivity(Activity child)
        {
            child.status = ActivityExecutionStatus.Executing;
            ActivityExecutionStatus result = child.RunExecute(new ActivityExecutionContext(instance, child));
            if (result != ActivityExecutionStatus.Executing && result != ActivityExecutionStatus.Closed)
                throw new InvalidOperationException("Execute may only return Executing or Closed");
            if (result == ActivityExecutionStatus.Closed)
                new ActivityExecutionContext(instance, child).CloseActivity();
        }

        /// <summary>
        /// Closes this context's activity; its parent goes on, and closing the root ends the
        /// workflow.
        /// </summary>
        public void CloseActivity()
        {
            if (activity.status == ActivityExecutionStatus.Closed)
                return;
            activity.status = ActivityExecutionStatus.Closed;
            activity.RunOnClosed(this);
            // Here the parent learns of the close through OnChildClosed. In the framework a parent
            // must subscribe to the child's Closed event itself.
            if (activity.Parent != null)
                activity.Parent.OnChildClosed(new ActivityExecutionContext(instance, activity.Parent), activity);
            else
                instance.Complete();
        }
    }

    public sealed class WorkflowParameterBinding : DependencyObject
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(WorkflowParameterBinding));

        private string parameterName;
        internal Activity owner;

        public WorkflowParameterBinding(string parameterName)
        {
            this.parameterName = parameterName;
        }

        public string ParameterName
        {
            get { return parameterName; }
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        internal override Activity RootActivity
        {
            get { return owner.RootActivity; }
        }
    }

    /// <summary>
    /// Bindings of one activity, found by parameter name.
    /// </summary>
    public sealed class WorkflowParameterBindingCollection : KeyedCollection<string, WorkflowParameterBinding>
    {
        private Activity owner;

        public WorkflowParameterBindingCollection(Activity owner)
        {
            this.owner = owner;
        }

        protected override string GetKeyForItem(WorkflowParameterBinding item)
        {
            return item.ParameterName;
        }

        protected override void InsertItem(int index, WorkflowParameterBinding item)
        {
            item.owner = owner;
            base.InsertItem(index, item);
        }
    }
}
