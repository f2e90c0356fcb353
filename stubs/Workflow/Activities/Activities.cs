// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.Activities): sequential and
// state machine workflows, states, event handlers and state transitions. Written from this
// repository's callers.
using System;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace System.Workflow.Activities
{
    public class SequentialWorkflowActivity : CompositeActivity
    {
    }

    /// <summary>
    /// Marks an interface that the host program hands in as a runtime service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ExternalDataExchangeAttribute : Attribute
    {
    }

    /// <summary>
    /// An activity that starts an EventDrivenActivity when an item arrives on its queue.
    /// </summary>
    public interface IEventActivity
    {
        IComparable QueueName { get; }
        void Subscribe(ActivityExecutionContext parentContext, IActivityEventListener<QueueEventArgs> parentEventHandler);
        void Unsubscribe(ActivityExecutionContext parentContext, IActivityEventListener<QueueEventArgs> parentEventHandler);
    }

    /// <summary>
    /// Its first child is the IEventActivity that starts it; the children then run in order.
    /// </summary>
    public class EventDrivenActivity : CompositeActivity
    {
        internal IEventActivity EventActivity
        {
            get { return (IEventActivity)Activities[0]; }
        }
    }

    /// <summary>
    /// Waits for the events of its EventDrivenActivity children and runs the handler of the one
    /// that arrives; after a SetStateActivity in that handler the state closes.
    /// </summary>
    public class StateActivity : CompositeActivity, IActivityEventListener<QueueEventArgs>
    {
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Subscribe(executionContext, true);
            return ActivityExecutionStatus.Executing;
        }

        private void Subscribe(ActivityExecutionContext executionContext, bool subscribe)
        {
            foreach (Activity child in Activities)
            {
                EventDrivenActivity eventDriven = child as EventDrivenActivity;
                if (eventDriven == null)
                    continue;
                if (subscribe)
                    eventDriven.EventActivity.Subscribe(executionContext, this);
                else
                    eventDriven.EventActivity.Unsubscribe(executionContext, this);
            }
        }

        void IActivityEventListener<QueueEventArgs>.OnEvent(object sender, QueueEventArgs e)
        {
            ActivityExecutionContext executionContext = (ActivityExecutionContext)sender;
            foreach (Activity child in Activities)
            {
                EventDrivenActivity eventDriven = child as EventDrivenActivity;
                if (eventDriven != null && eventDriven.EventActivity.QueueName.Equals(e.QueueName))
                {
                    Subscribe(executionContext, false);
                    executionContext.ExecuteActivity(eventDriven);
                    return;
                }
            }
        }

        internal override void OnChildClosed(ActivityExecutionContext executionContext, Activity child)
        {
            Activity machine = Parent;
            while (machine != null && !(machine is StateMachineWorkflowActivity))
                machine = machine.Parent;
            if (machine != null && ((StateMachineWorkflowActivity)machine).targetStateName != null)
                executionContext.CloseActivity();
            else
                Subscribe(executionContext, true);
        }
    }

    /// <summary>
    /// Enters InitialStateName, then each state a SetStateActivity names; entering
    /// CompletedStateName completes the workflow.
    /// </summary>
    public class StateMachineWorkflowActivity : StateActivity
    {
        private string initialStateName;
        private string completedStateName;
        internal string targetStateName;

        public string InitialStateName
        {
            get { return initialStateName; }
            set { initialStateName = value; }
        }

        public string CompletedStateName
        {
            get { return completedStateName; }
            set { completedStateName = value; }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            EnterState(executionContext, initialStateName);
            return ActivityExecutionStatus.Executing;
        }

        private void EnterState(ActivityExecutionContext executionContext, string stateName)
        {
            if (stateName == completedStateName)
            {
                executionContext.CloseActivity();
                return;
            }
            Activity state = GetActivityByName(stateName);
            if (!(state is StateActivity) || state == this)
                throw new InvalidOperationException("State " + stateName + " does not exist");
            executionContext.ExecuteActivity(state);
        }

        internal override void OnChildClosed(ActivityExecutionContext executionContext, Activity child)
        {
            string stateName = targetStateName;
            targetStateName = null;
            EnterState(executionContext, stateName);
        }
    }

    public class SetStateActivity : Activity
    {
        private string targetStateName;

        public string TargetStateName
        {
            get { return targetStateName; }
            set { targetStateName = value; }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Activity machine = Parent;
            while (!(machine is StateMachineWorkflowActivity))
                machine = machine.Parent;
            ((StateMachineWorkflowActivity)machine).targetStateName = targetStateName;
            return ActivityExecutionStatus.Closed;
        }
    }
}
