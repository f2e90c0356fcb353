/*
 * Workflow step that writes its Text to the console and closes at once; a null Text prints an
 * empty line.
 */
using System;
using System.Workflow.ComponentModel;

namespace WFBuild.Activities
{
    public class ConsoleWriteLineActivity : Activity
    {
        private string text;

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text=value;
            }
        }
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Console.WriteLine(text);
            return ActivityExecutionStatus.Closed;
        }
    }
}
