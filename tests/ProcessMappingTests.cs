/*
 * Tests the ProcessMapping activities by running small workflows on the workflow runtime, with
 * TestHost acting as the host program. TestSequence and TestStateMachine are created by the
 * runtime through their parameterless constructors, so each test first sets a static Build
 * delegate that fills in the workflow's activities and variables. TestHost registers itself as a
 * runtime service, so workflow calls to ISendData and IAddAlert become entries in its Log,
 * together with completion and termination. A test drives a workflow by enqueuing UserActivityData
 * on the queue named after a step, then waits for the log to reach a given length and checks the
 * newest entry. Other tests call validation, the variable indexer and EnumDescription directly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;
using ProcessMapping.Activities;
using Xunit;

/// <summary>
/// A workflow class whose activities each test adds, as a compiled workflow's constructor would.
/// </summary>
public class TestSequence : SequentialActivity
{
    /// <summary>
    /// Read by the constructor, so it must be set before CreateWorkflow or new. It is shared static
    /// state, which is safe here because xUnit runs the tests of one class one after another.
    /// </summary>
    public static Action<TestSequence> Build;

    public TestSequence()
    {
        Name = "TestSequence";
        // A null Build throws here, which is why the indexer test sets an empty delegate before
        // constructing a flow itself.
        Build(this);
    }
}

public class TestStateMachine : StateMachineActivity
{
    public static Action<TestStateMachine> Build;

    public TestStateMachine()
    {
        Name = "TestStateMachine";
        Build(this);
    }
}

/// <summary>
/// The host program's part: records what the workflow sends and posts, and the workflow's end.
/// </summary>
public class TestHost : ISendData, IAddAlert
{
    /// <summary>
    /// Written from the scheduler's thread-pool threads and read by the test thread, so every
    /// access goes through lock (Log).
    /// </summary>
    public readonly List<object> Log = new List<object>();
    public readonly WorkflowRuntime Runtime = new WorkflowRuntime();
    public WorkflowInstance Instance;

    public TestHost()
    {
        // Runtime services are looked up by type and the first instance that matches is returned,
        // so this one object answers both ISendData and IAddAlert.
        Runtime.AddService(this);
        Runtime.WorkflowCompleted += delegate { Add("completed"); };
        // The exception message goes into the log, so a terminated run is visible in WaitFor's
        // timeout dump instead of just missing its "completed".
        Runtime.WorkflowTerminated += delegate(object s, WorkflowTerminatedEventArgs e) { Add("terminated " + e.Exception.Message); };
    }

    void Add(object entry)
    {
        lock (Log) Log.Add(entry);
    }

    public void SendDataToHost(object data) { Add(data); }
    public void AddAlerts(string message, string[] todoRoles, string[] watchRoles, string form, string lastActivity) { Add("alert " + message + " from " + lastActivity); }
    public void RemoveAlerts() { Add("removed"); }

    public TestHost Start(Type workflowType)
    {
        Instance = Runtime.CreateWorkflow(workflowType);
        Instance.Start();
        return this;
    }

    public void Enqueue(string queue, UserActivityAction action, params NameValue[] values)
    {
        // Queue names are the steps' Name values, such as "step" or "first". The two trailing
        // arguments are null because the runtime ignores them.
        Instance.EnqueueItem(queue, new UserActivityData(action, values), null, null);
    }

    /// <summary>
    /// Waits until the log holds count entries and returns the last one.
    /// </summary>
    public object WaitFor(int count)
    {
        // The loop polls 500 times at 20 ms, so it gives up after about 10 seconds. count is
        // 1-based: WaitFor(3) returns Log[2].
        for (int i = 0; i < 500; i++)
        {
            lock (Log)
                if (Log.Count >= count)
                    return Log[count - 1];
            Thread.Sleep(20);
        }
        throw new TimeoutException("Log: " + string.Join(" | ", Log.ConvertAll(delegate(object o) { return o == null ? "null" : o.ToString(); }).ToArray()));
    }
}

public class ProcessMappingTests
{
    static UserActivity Step(string name, params VariableUsageItem[] usage)
    {
        UserActivity step = new UserActivity();
        step.Name = name;
        step.DisplayName = "Step " + name;
        step.Form = "Form1";
        step.UserRoles = new string[] { "Clerk" };
        step.VariableUsage = usage;
        return step;
    }

    static VariableUsageItem Usage(string name, VariableUsage usage)
    {
        VariableUsageItem item = new VariableUsageItem();
        item.Name = name;
        item.Usage = usage;
        return item;
    }

    static NameValue[] Variables()
    {
        // Amount starts as null, and its ToString then shows only the name ("Amount"), while the
        // others show "Note: n" style. Secret is used by no step.
        return new NameValue[] { new NameValue("Amount", null), new NameValue("Note", "n"), new NameValue("Owner", "ann"), new NameValue("Secret", "s") };
    }

    static UserActivity StepUsingVariables()
    {
        // Amount must be given, Note may be changed, Owner is shown but read-only, and Secret is
        // absent, which the submit test relies on.
        return Step("step", Usage("Amount", VariableUsage.Required), Usage("Note", VariableUsage.Optional), Usage("Owner", VariableUsage.ReadOnly));
    }

    [Fact]
    public void UserActivityStartsValidatesAndSubmits()
    {
        TestSequence built = null;
        TestSequence.Build = delegate(TestSequence flow)
        {
            built = flow;
            flow.Variables = Variables();
            flow.Activities.Add(StepUsingVariables());
        };
        TestHost host = new TestHost().Start(typeof(TestSequence));

        // Starting the step sends ActivityData with only the three variables in its usage. Secret
        // is left out, and the null Amount prints bare.
        ActivityData data = (ActivityData)host.WaitFor(1);
        Assert.Equal("Step step", data.DisplayName);
        Assert.Equal(new string[] { "Amount", "Note: n", "Owner: ann" }, Array.ConvertAll(data.VariableValues, delegate(NameValue v) { return v.ToString(); }));
        Assert.Equal(3, data.VariableUsage.Length);

        // A Submit without Amount fails validation, the message is sent to the host, and the step
        // keeps waiting. At 895 an empty string counts as missing too.
        host.Enqueue("step", UserActivityAction.Submit, new NameValue("Note", "x"));
        Assert.Equal("Amount is required\n", host.WaitFor(2));
        host.Enqueue("step", UserActivityAction.Submit, new NameValue("Amount", ""));
        Assert.Equal("Amount is required\n", host.WaitFor(3));

        // A valid Submit sends an empty error string as log entry 4, then the workflow completes.
        // Amount and Note take the new values, Owner keeps "ann" and Secret keeps "s".
        host.Enqueue("step", UserActivityAction.Submit, new NameValue("Amount", "5"), new NameValue("Note", "changed"), new NameValue("Owner", "bob"), new NameValue("Secret", "leak"));
        Assert.Equal("", host.WaitFor(4));
        Assert.Equal("completed", host.WaitFor(5));
        // Only the Required and Optional values are applied.
        Assert.Equal(new string[] { "Amount: 5", "Note: changed", "Owner: ann", "Secret: s" }, Array.ConvertAll(built.Variables, delegate(NameValue v) { return v.ToString(); }));
    }

    [Fact]
    public void UserActivityTakesCancelAndSubmitQueuedBeforeOrAfterItStarts()
    {
        // Three steps in order: first, cancelled and step. Their items are enqueued out of step
        // order below.
        TestSequence.Build = delegate(TestSequence flow)
        {
            flow.Variables = Variables();
            flow.Activities.Add(Step("first"));
            flow.Activities.Add(Step("cancelled"));
            flow.Activities.Add(StepUsingVariables());
        };
        TestHost host = new TestHost().Start(typeof(TestSequence));
        // Entry 1 is the ActivityData of "first", the only step running so far.
        Assert.IsType<ActivityData>(host.WaitFor(1));
        // Queued before their steps run: a Cancel, and a Submit that fails validation.
        host.Enqueue("cancelled", UserActivityAction.Cancel);
        // These items go to steps that have not run yet. That works only because their queues
        // already exist, since in this runtime an item for a missing queue terminates the
        // instance.
        host.Enqueue("step", UserActivityAction.Submit, new NameValue("Note", "x"));
        // Cancelling "first" lets the sequence go on. Entry 2 being the validation message shows
        // that the later steps took the items already waiting for them without first sending
        // ActivityData.
        host.Enqueue("first", UserActivityAction.Cancel);
        Assert.Equal("Amount is required\n", host.WaitFor(2));
        host.Enqueue("step", UserActivityAction.Submit, new NameValue("Amount", "5"));
        Assert.Equal("", host.WaitFor(3));
        Assert.Equal("completed", host.WaitFor(4));
    }

    [Fact]
    public void UserStagePostsAlertsAndMovesOnThroughItsEvent()
    {
        TestStateMachine.Build = delegate(TestStateMachine machine)
        {
            machine.Variables = Variables();
            // The machine starts in First and completes when it reaches Done.
            machine.InitialStateName = "First";
            machine.CompletedStateName = "Done";
            UserStage first = new UserStage();
            first.Name = "First";
            first.DisplayName = "First stage";
            first.Message = "enter";
            first.ToDoRoles = new string[] { "Clerk" };
            EventDrivenActivity onStep = new EventDrivenActivity();
            onStep.Activities.Add(StepUsingVariables());
            AlertActivity alert = new AlertActivity();
            alert.Name = "notify";
            alert.Message = "entered";
            alert.Form = "Form1";
            onStep.Activities.Add(alert);
            onStep.Activities.Add(Step("check"));
            SetStateActivity toDone = new SetStateActivity();
            toDone.TargetStateName = "Done";
            onStep.Activities.Add(toDone);
            first.Activities.Add(onStep);
            UserStage done = new UserStage();
            done.Name = "Done";
            done.DisplayName = "Done";
            machine.Activities.Add(first);
            machine.Activities.Add(done);
        };
        TestHost host = new TestHost().Start(typeof(TestStateMachine));
        // Entering the stage posts its Message as an alert, with the stage's DisplayName as the
        // last activity.
        Assert.Equal("alert enter from First stage", host.WaitFor(1));
        // Queued before its step runs.
        host.Enqueue("check", UserActivityAction.Submit);

        // A Start action on "step" fires the event-driven branch, and the step sends its
        // ActivityData as entry 2.
        host.Enqueue("step", UserActivityAction.Start);
        Assert.IsType<ActivityData>(host.WaitFor(2));
        // Trace: entry 3 is the empty error of the valid submit, entry 4 the notify alert, entry 5
        // the "check" step taking the Submit queued earlier (it requires no variables), entry 6
        // "removed", and then completion in Done.
        host.Enqueue("step", UserActivityAction.Submit, new NameValue("Amount", "7"));
        Assert.Equal("", host.WaitFor(3));
        // The alert falls back to its qualified name, having no display name.
        Assert.Equal("alert entered from notify", host.WaitFor(4));
        Assert.Equal("", host.WaitFor(5));
        Assert.Equal("removed", host.WaitFor(6));
        Assert.Equal("completed", host.WaitFor(7));
    }

    [Fact]
    public void WorkflowDataQueueSendsVariables()
    {
        TestSequence.Build = delegate(TestSequence flow)
        {
            flow.Variables = Variables();
            flow.Activities.Add(StepUsingVariables());
        };
        TestHost host = new TestHost().Start(typeof(TestSequence));
        host.WaitFor(1);
        // The data queue's item content is not used; the reply is WorkflowData with all four
        // variables, including Secret, which ActivityData leaves out.
        host.Instance.EnqueueItem(Constants.GetWorkflowDataQueue, "any", null, null);
        WorkflowData data = (WorkflowData)host.WaitFor(2);
        Assert.Equal(4, data.VariableValues.Length);
        Assert.Equal("Secret: s", data.VariableValues[3].ToString());
    }

    [Fact]
    public void VariableIndexerReadsWritesAndRejectsUnknownNames()
    {
        // The flow is built directly, without a runtime, so Build only has to exist.
        TestSequence.Build = delegate { };
        TestSequence flow = new TestSequence();
        flow.Variables = Variables();
        // Both changes name Amount and are applied in order, so the last one wins and the value is
        // "2".
        flow.ApplyVariableChanges(new NameValue[] { new NameValue("Amount", "1"), new NameValue("Amount", "2") });
        Assert.Equal("2", flow.Variable["Amount"]);
        // Setting an unknown name throws. The exception type is checked by name, so this test
        // needs no reference to it.
        Exception ex = Assert.ThrowsAny<Exception>(delegate { flow.Variable["Nope"] = "x"; });
        Assert.Equal("ActivityException", ex.GetType().Name);
        Assert.Equal("Variable Nope does not exist", ex.Message);
    }

    [Fact]
    public void EnumDescriptionMapsShortCodesBothWays()
    {
        Assert.Equal("T", EnumDescription.GetDescription(AlertType.ToDo));
        Assert.Equal("W", EnumDescription.GetDescription(AlertType.Watch));
        Assert.Equal(AlertType.Watch, EnumDescription.GetEnum<AlertType>("W"));
        Assert.Equal(AlertType.Watch, EnumDescription.GetEnum<AlertType>("Watch"));
        Assert.Equal(AlertType.ToDo, EnumDescription.GetEnum<AlertType>("unknown"));
    }

    [Fact]
    public void ValidatorsRejectMissingSettings()
    {
        // The bare step has no Form, UserRoles or DisplayName and uses an undefined variable, and
        // the alert has neither Form nor roles.
        TestSequence.Build = delegate(TestSequence flow)
        {
            flow.Variables = Variables();
            UserActivity bare = new UserActivity();
            bare.VariableUsage = new VariableUsageItem[] { Usage("Nope", VariableUsage.Optional) };
            flow.Activities.Add(bare);
            flow.Activities.Add(new AlertActivity());
        };
        WorkflowValidationFailedException ex = Assert.Throws<WorkflowValidationFailedException>(delegate { new WorkflowRuntime().CreateWorkflow(typeof(TestSequence)); });
        List<string> errors = new List<ValidationError>(ex.Errors).ConvertAll(delegate(ValidationError e) { return e.ErrorText; });
        // Errors come in activity order, and within UserActivity as Form, UserRoles, DisplayName
        // and then the variable check.
        Assert.Equal(new string[] {
            "Property 'Form' is not set.", "Property 'UserRoles' is not set.", "Property 'DisplayName' is not set.", "The variable Nope does not exist",
            "Property 'Form' is not set.", "Neither ToDoRoles or WatchRoles has been set" }, errors.ToArray());
    }

    [Fact]
    public void ValidatorsSkipTheRootAndOnlyWarnOfMissingRoles()
    {
        // A UserActivity as the root passes validation without any of its settings, so validators
        // skip the root.
        new WorkflowRuntime().CreateWorkflow(typeof(UserActivity));
        TestStateMachine.Build = delegate(TestStateMachine machine)
        {
            UserStage stage = new UserStage();
            // A stage with a DisplayName but no roles passes: the missing roles give only a
            // warning, which does not fail CreateWorkflow.
            stage.DisplayName = "No roles";
            machine.Activities.Add(stage);
        };
        new WorkflowRuntime().CreateWorkflow(typeof(TestStateMachine));

        // A stage with neither roles nor DisplayName fails. The exception carries the roles
        // warning first and then the DisplayName error.
        TestStateMachine.Build = delegate(TestStateMachine machine) { machine.Activities.Add(new UserStage()); };
        WorkflowValidationFailedException ex = Assert.Throws<WorkflowValidationFailedException>(delegate { new WorkflowRuntime().CreateWorkflow(typeof(TestStateMachine)); });
        Assert.Equal(2, ex.Errors.Count);
        Assert.True(ex.Errors[0].IsWarning);
        Assert.Equal("Property 'DisplayName' is not set.", ex.Errors[1].ErrorText);
    }
}
