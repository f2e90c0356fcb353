/*
 * Builds a two-stage request workflow in code, runs it on the workflow runtime and drives it from
 * Main with queued items, printing everything the workflow hands back to the host. Main stores the
 * connection string first, because RequestWorkflow's constructor copies it into its SQL step, and
 * then registers one ConsoleHost object with the runtime. It starts the instance, queues a Start
 * and two Submits on the EnterRequest queue plus a request for the workflow data, and then blocks
 * on the host's Answered event. SendDataToHost sets that event when it receives WorkflowData, and
 * a termination sets it too, so the process exits with 0 in both cases and with 1 only after a
 * 30-second timeout.
 */
using System;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using ProcessMapping.Activities;

namespace ProcessMapping.HostExample
{
    /// <summary>
    /// The host program's part: it hands the workflow its ISendData and IAddAlert services,
    /// which print what they receive.
    /// </summary>
    class ConsoleHost : ISendData, IAddAlert
    {
        /// <summary>
        /// Set from the workflow's side and waited on by Main; as a manual-reset event it stays
        /// signalled once set, so a WaitOne that starts late still returns at once.
        /// </summary>
        public readonly ManualResetEvent Answered = new ManualResetEvent(false);

        public void SendDataToHost(object data)
        {
            // The data is told apart by its runtime type: activity data and workflow data are
            // printed field by field, and any other object is printed as a validation message.
            if (data is ActivityData)
            {
                ActivityData activity = (ActivityData)data;
                Console.WriteLine("Activity " + activity.DisplayName + ": variables [" + string.Join(", ", Array.ConvertAll(activity.VariableValues, delegate(NameValue v) { return v.ToString(); }))
                    + "], usage [" + string.Join(", ", Array.ConvertAll(activity.VariableUsage, delegate(VariableUsageItem u) { return u.ToString(); })) + "]");
            }
            else if (data is WorkflowData)
            {
                Console.WriteLine("Workflow variables: " + string.Join(", ", Array.ConvertAll(((WorkflowData)data).VariableValues, delegate(NameValue v) { return v.ToString(); })));
                // Only the workflow-data reply releases Main; activity data and validation text
                // leave it waiting.
                Answered.Set();
            }
            else
                Console.WriteLine("Validation: \"" + data + "\"");
        }

        public void AddAlerts(string message, string[] todoRoles, string[] watchRoles, string form, string lastActivity)
        {
            Console.WriteLine("Alert from " + lastActivity + ": " + message + " (to do: " + Join(todoRoles) + "; watch: " + Join(watchRoles) + "; form " + form + ")");
        }

        public void RemoveAlerts()
        {
            Console.WriteLine("Alerts removed");
        }

        /// <summary>
        /// string.Join throws on a null array, so a null role list prints as empty text instead.
        /// </summary>
        static string Join(string[] roles)
        {
            return roles == null ? "" : string.Join(", ", roles);
        }
    }

    /// <summary>
    /// A request is entered and saved in the Request stage and then waits in the Approval stage.
    /// </summary>
    class RequestWorkflow : StateMachineActivity
    {
        /// <summary>
        /// The database that the SaveRequest step writes to (see schema.sql).
        /// </summary>
        public static string ConnectionString;

        /// <summary>
        /// Builds the whole activity tree at construction: the Request stage holds one event-driven
        /// branch of four steps that ends by moving to Approval, and Approval gets no branch at
        /// all. InitialStateName and TargetStateName refer to stages through their Name values,
        /// "Request" and "Approval".
        /// </summary>
        public RequestWorkflow()
        {
            Name = "RequestWorkflow";
            DisplayName = "Request";
            InitialStateName = "Request";
            Variables = new NameValue[] { new NameValue("Amount", null), new NameValue("Comment", null), new NameValue("Requester", "ann"), new NameValue("Secret", "s3") };

            UserStage request = new UserStage();
            request.Name = "Request";
            request.DisplayName = "Enter request";
            request.Message = "A request is to be entered";
            request.ToDoRoles = new string[] { "Clerk" };
            request.Form = "RequestForm";

            UserActivity enter = new UserActivity();
            enter.Name = "EnterRequest";
            enter.DisplayName = "Enter the request";
            enter.Form = "RequestForm";
            enter.UserRoles = new string[] { "Clerk" };
            enter.VariableUsage = new VariableUsageItem[] { Usage("Amount", VariableUsage.Required), Usage("Comment", VariableUsage.Optional), Usage("Requester", VariableUsage.ReadOnly) };

            AlertActivity alert = new AlertActivity();
            alert.Name = "RequestEntered";
            alert.Message = "A request was entered";
            alert.WatchRoles = new string[] { "Manager" };
            alert.Form = "RequestForm";

            SqlDatabase save = new SqlDatabase();
            save.Name = "SaveRequest";
            save.ConnectionString = ConnectionString;
            save.CommandType = CommandType.Text;
            save.CommandText = "INSERT INTO Requests (Requester, Amount, Comment) VALUES (@Requester, @Amount, @Comment)";
            save.ExecuteDataset = false;
            save.ParameterBindings.Add(new WorkflowParameterBinding("@Requester"));
            save.ParameterBindings.Add(new WorkflowParameterBinding("@Amount"));
            save.ParameterBindings.Add(new WorkflowParameterBinding("@Comment"));
            // The values are taken from the workflow's variables when the step runs.
            save.CommandExecuting += delegate
            {
                // Substring(1) drops the leading @, so the binding @Amount reads
                // Variable["Amount"]; each parameter name has to be the variable name behind
                // exactly one prefix character.
                foreach (WorkflowParameterBinding binding in save.ParameterBindings)
                    binding.Value = Variable[binding.ParameterName.Substring(1)];
            };
            save.CommandExecuted += delegate { Console.WriteLine("Saved the request: " + save.RowsAffected + " row"); };

            SetStateActivity toApproval = new SetStateActivity();
            toApproval.Name = "ToApproval";
            toApproval.TargetStateName = "Approval";

            // An event-driven activity runs its children in the order they are added: the entry
            // first, then the alert, the insert and finally the move to Approval.
            EventDrivenActivity onEnter = new EventDrivenActivity();
            onEnter.Name = "OnEnterRequest";
            onEnter.Activities.Add(enter);
            onEnter.Activities.Add(alert);
            onEnter.Activities.Add(save);
            onEnter.Activities.Add(toApproval);
            request.Activities.Add(onEnter);

            UserStage approval = new UserStage();
            approval.Name = "Approval";
            approval.DisplayName = "Approve request";
            approval.Message = "A request waits for approval";
            approval.ToDoRoles = new string[] { "Manager" };
            approval.Form = "ApprovalForm";

            Activities.Add(request);
            Activities.Add(approval);
        }

        static VariableUsageItem Usage(string name, VariableUsage usage)
        {
            VariableUsageItem item = new VariableUsageItem();
            item.Name = name;
            item.Usage = usage;
            return item;
        }
    }

    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: HostExample <SQL Server connection string>");
                return 2;
            }
            // Has to be set before CreateWorkflow below, because the RequestWorkflow constructor
            // copies this static value into the SQL step when the instance is built.
            RequestWorkflow.ConnectionString = args[0];
            ConsoleHost host = new ConsoleHost();
            WorkflowRuntime runtime = new WorkflowRuntime();
            runtime.AddService(host);
            // Termination also sets Answered, so Main stops waiting at once instead of running
            // into the timeout, and then still returns 0.
            runtime.WorkflowTerminated += delegate(object sender, WorkflowTerminatedEventArgs e)
            {
                Console.WriteLine("Workflow terminated - " + e.Exception.Message);
                host.Answered.Set();
            };
            runtime.StartRuntime();

            WorkflowInstance instance = runtime.CreateWorkflow(typeof(RequestWorkflow));
            instance.Start();
            // The queue name matches the UserActivity's Name, EnterRequest; the Start item is
            // queued ahead of both Submits.
            instance.EnqueueItem("EnterRequest", new UserActivityData(UserActivityAction.Start, null), null, null);
            // Carries only Comment, although the usage list of EnterRequest marks Amount as
            // Required; the next Submit carries Amount, Comment and Requester, and Requester is
            // marked ReadOnly there.
            instance.EnqueueItem("EnterRequest", new UserActivityData(UserActivityAction.Submit, new NameValue[] { new NameValue("Comment", "urgent") }), null, null);
            instance.EnqueueItem("EnterRequest", new UserActivityData(UserActivityAction.Submit, new NameValue[] { new NameValue("Amount", "120"), new NameValue("Comment", "urgent"), new NameValue("Requester", "bob") }), null, null);
            instance.EnqueueItem(Constants.GetWorkflowDataQueue, "get", null, null);
            // WaitOne(30000) gives false when Answered was not set within 30 seconds, which
            // becomes exit code 1.
            return host.Answered.WaitOne(30000) ? 0 : 1;
        }
    }
}
