/*
 * Workflow step that copies one file into a target folder under the same file name. SourceFileName
 * and Folder are dependency properties, so either can be bound to another value in the workflow.
 * Execute creates the folder first and overwrites any file of the same name already there.
 */
using System;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Workflow.ComponentModel.Compiler;

namespace WFBuild.Activities
{
    /// <summary>
    /// CopyFileValidator adds no checks beyond the base activity validation.
    /// </summary>
    [ActivityValidator(typeof(CopyFileValidator))]
    public class CopyFileActivity : Activity
    {
        public static DependencyProperty SourceFileNameProperty = DependencyProperty.Register("SourceFileName", typeof(string), typeof(CopyFileActivity));        
        public static DependencyProperty FolderProperty = DependencyProperty.Register("Folder", typeof(string), typeof(CopyFileActivity));
        
        public CopyFileActivity()
        {
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Creates any missing parent folders as well and does nothing if the folder already
            // exists, so the copy below has a destination.
            Directory.CreateDirectory(Folder);

            // For source build\app.dll and folder out, the target is out\app.dll.
            string outputFile = Path.Combine(Folder, Path.GetFileName(SourceFileName));
            
            Console.WriteLine("Copying " + SourceFileName + " to " + outputFile);
            File.Copy(SourceFileName, outputFile, true);
            return ActivityExecutionStatus.Closed;
        }

        [Description("The full path of the source file to copy")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string SourceFileName
        {
            get
            {
                return (string)base.GetValue(SourceFileNameProperty);
            }
            set
            {
                base.SetValue(SourceFileNameProperty, value);
            }

        }

        [Browsable(true)]
        [Description("The folder to copy to")]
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
    }
}
