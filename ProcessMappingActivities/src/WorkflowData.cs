/*
 * Carries a workflow's variable name/value pairs to the host; ActivityHelper fills it from the
 * top-level activity.
 */
namespace ProcessMapping.Activities
{
    public class WorkflowData
    {
        private NameValue[] variableValues;
        public NameValue[] VariableValues
        {
            get
            {
                return variableValues;
            }
            set
            {
                variableValues = value;
            }
        }
    }
}
