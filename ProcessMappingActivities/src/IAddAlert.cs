/*
 * Declares the host-side alert service a workflow can call through external data exchange to add
 * or remove alerts.
 */
using System.Workflow.Activities;

namespace ProcessMapping.Activities
{
    [ExternalDataExchange]
    public interface IAddAlert
    {
        void AddAlerts(string message, string[] todoRoles, string[] watchRoles, string form, string lastActivity);
        void RemoveAlerts();
    }
}
