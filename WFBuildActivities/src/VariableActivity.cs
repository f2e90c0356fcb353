/*
 * Workflow activity with no execution logic that only holds a string in Value for other activities
 * to read.
 */
using System.ComponentModel;
using System.Workflow.ComponentModel;

namespace WFBuild.Activities
{
    public class VariableActivity : Activity
    {
        private string value;

        [Description("The value of the variable")]
        public string Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }
    }
}
