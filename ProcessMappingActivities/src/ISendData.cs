/*
 * External data exchange contract through which activities push arbitrary data objects out to the
 * workflow host.
 */
using System.Workflow.Activities;

namespace ProcessMapping.Activities
{
    [ExternalDataExchange]
    public interface ISendData
    {
        void SendDataToHost(object data);
    }
}
