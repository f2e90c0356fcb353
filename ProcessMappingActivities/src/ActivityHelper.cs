/*
 * Queue and data plumbing for the top-level workflow activities. Queues are reached through the
 * WorkflowQueuingService in the given provider. Variables reach the host through an ISendData
 * service.
 */
using System;
using System.Workflow.Runtime;
using System.Workflow.ComponentModel;

namespace ProcessMapping.Activities
{
    static class ActivityHelper
    {
        /// <summary>
        /// Reuses a queue that is already registered under this name and otherwise creates a
        /// non-transactional one, so the event handlers can call this just to fetch the queue.
        /// </summary>
        public static WorkflowQueue CreateWorkflowQueue(IServiceProvider provider, System.IComparable queueName)
        {
            WorkflowQueuingService queueingService = provider.GetService(typeof(WorkflowQueuingService)) as WorkflowQueuingService;
            if (queueingService.Exists(queueName))
                return queueingService.GetWorkflowQueue(queueName);
            else
                return queueingService.CreateWorkflowQueue(queueName, false);
        }

        /// <summary>
        /// Deletes only when the queue is present, so calling this twice does no harm.
        /// </summary>
        public static void DeleteWorkflowQueue(IServiceProvider provider, IComparable queueName)
        {
            WorkflowQueuingService queueingService = provider.GetService(typeof(WorkflowQueuingService)) as WorkflowQueuingService;
            if (queueingService.Exists(queueName))
                queueingService.DeleteWorkflowQueue(queueName);
        }

        /// <summary>
        /// Linear scan using ordinal, case-sensitive ==, so "Total" does not match "total".
        /// </summary>
        public static bool VariableExists(NameValue[] variables, string variable)
        {
            for (int i = 0; i < variables.Length; i++)
            {
                if(variables[i].Name == variable)
                    return true;
            }
            return false;
        }

        public static void SendWorkflowDataToClient(IServiceProvider provider, ITopLevelActivity activity)
        {
            ISendData sendData = (ISendData)provider.GetService(typeof(ISendData));
            // If the host registered no ISendData service, nothing is sent and no error is raised.
            if (sendData != null)
            {
                WorkflowData data = new WorkflowData();
                data.VariableValues = activity.Variables;

                sendData.SendDataToHost(data);
            }
        }
    }
}
