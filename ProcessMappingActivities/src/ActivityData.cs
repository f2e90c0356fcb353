/*
 * Groups an activity's display name with variable values and the variables it says it uses. Every
 * setter stores the given string or array as it is, with no checking or copying.
 */
namespace ProcessMapping.Activities
{
    public class ActivityData
    {
        private string displayName;
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
            }
        }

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

        /// <summary>
        /// Usage items name variables, but nothing here checks those names against VariableValues.
        /// </summary>
        private VariableUsageItem[] variableUsage;
        public VariableUsageItem[] VariableUsage
        {
            get
            {
                return variableUsage;
            }
            set
            {
                variableUsage = value;
            }
        }
    }
}
