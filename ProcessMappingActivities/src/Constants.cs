/*
 * Holds a shared queue-name string constant for the activities.
 */
namespace ProcessMapping.Activities
{
    public static class Constants
    {
        public const string GetWorkflowDataQueue = "GetWorkflowDataQueue";
    }
}
