/*
 * Workflow step that removes a folder and everything under it, skipping a folder that does not
 * exist. Folder is a dependency property, so the path can come from a binding.
 */
using System;
using System.Workflow.ComponentModel;
using System.ComponentModel;
using System.IO;

namespace WFBuild.Activities
{
    public class DeleteFolderActivity : Activity
    {

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Console.WriteLine("Deleting " + Folder);
            // The true argument deletes subfolders and files recursively; without it, a non-empty
            // folder would throw.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            return ActivityExecutionStatus.Closed;
        }

        [Description("The folder to delete")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Folder
        {
            get
            {
                return (string)base.GetValue(FolderProperty);
            }
            set
            {
                base.SetValue(FolderProperty, value);
            }

        }

        public static DependencyProperty FolderProperty = DependencyProperty.Register("Folder", typeof(string), typeof(DeleteFolderActivity));
    }
}
