/*
 * Workflow step that deletes one file if it exists; a missing file is not an error.
 */
using System.Workflow.ComponentModel;
using System.IO;

namespace WFBuild.Activities
{
    public class DeleteFileActivity : Activity
    {
        string fileName;

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // File.Exists returns false for a null or empty name, so an unset FileName is skipped.
            if (File.Exists(fileName))
                File.Delete(fileName);
            return ActivityExecutionStatus.Closed;
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }
    }
}
