/*
 * Workflow step that prints a prompt to the console and stores the line the user types in
 * Response. Response is a dependency property, so later activities can bind to the answer. Prompt
 * is a plain field that PromptUserValidator requires to be non-empty.
 */
using System;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.ComponentModel;

namespace WFBuild.Activities
{
    [ActivityValidator(typeof(PromptUserValidator))]
    public class PromptUserActivity : Activity
    {
        public static DependencyProperty ResponseProperty = DependencyProperty.Register("Response", typeof(string), typeof(PromptUserActivity));
        

        private string prompt;

        public PromptUserActivity()
        {
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Console.WriteLine(prompt);
            // Blocks until a line is entered; at end of input ReadLine returns null, and that null
            // becomes the Response.
            Response = Console.ReadLine();
            return ActivityExecutionStatus.Closed;
        }

        public string Prompt
        {
            get
            {
                return prompt;
            }
            set
            {
                prompt = value;
            }
        }
        [Browsable(true)]
        [Description("The response provided by the user")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Response
        {
            get
            {
                return (string)base.GetValue(ResponseProperty);
            }
            set
            {
                base.SetValue(ResponseProperty, value);
            }

        }
    }
}
