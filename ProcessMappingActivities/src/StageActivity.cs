/*
 * A state for state-machine workflows that adds a user-facing display name to StateActivity; all
 * state behaviour comes from the base class.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Drawing.Design;

namespace ProcessMapping.Activities
{
    public class StageActivity : StateActivity, IDisplayName
    {
        /// <summary>
        /// A plain field rather than a DependencyProperty, so the name can be set at design time
        /// but cannot be bound.
        /// </summary>
        private string displayName;

        [Description("The name of this state as it will be displayed to the user")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }
    }
}
