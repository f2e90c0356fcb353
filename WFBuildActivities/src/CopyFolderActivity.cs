/*
 * A workflow activity that copies a directory tree from SourceFolder to Folder when it runs.
 * Execute logs both paths, passes them to a recursive helper and then reports Closed, so the whole
 * copy happens within one Execute call. Both paths are dependency properties, so they can be bound
 * like other workflow values, and CopyFolderValidator is attached to the class.
 */
using System;
using System.Workflow.ComponentModel;
using System.IO;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.ComponentModel;

namespace WFBuild.Activities
{
    [ToolboxItem(true)]
    [ActivityValidator(typeof(CopyFolderValidator))]
    public class CopyFolderActivity : Activity
    {
        public CopyFolderActivity()
        {
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Console.WriteLine("Copying "+SourceFolder+" to "+Folder);
            // An exception from the copy propagates out of Execute, and files copied before it
            // stay in the target.
            CopyFolder(SourceFolder, Folder);
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Recursively copies files and subfolders, overwriting files of the same name in the
        /// target.
        /// </summary>
        private void CopyFolder(string sourceFolder, string outputFolder)
        {
            // The target is created before anything is copied into it, and this call also succeeds
            // when the folder already exists.
            Directory.CreateDirectory(outputFolder);

            string[] files = Directory.GetFiles(sourceFolder);

            foreach (string file in files)
            {
                // Only the file name is kept, so C:\src\a.txt with an output folder of C:\out
                // lands at C:\out\a.txt.
                File.Copy(file, Path.Combine(outputFolder, Path.GetFileName(file)), true);
            }
            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            { 
                // The last part of the path is the subfolder name, so "C:\src\bin" gives "bin".
                string folderName=Path.GetFileName(folder);
                // Each recursive call creates the matching subfolder under the output folder, so
                // the same tree is rebuilt one level per call.
                CopyFolder(folder, Path.Combine(outputFolder, folderName));
            }

        }

        [Browsable(true)]
        [Description("The source folder to copy from")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string SourceFolder
        {
            get
            {
                return (string)base.GetValue(SourceFolderProperty);
            }
            set
            {
                base.SetValue(SourceFolderProperty, value);
            }

        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The folder to copy to")]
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

        public static DependencyProperty SourceFolderProperty = DependencyProperty.Register("SourceFolder", typeof(string), typeof(CopyFolderActivity));
        public static DependencyProperty FolderProperty = DependencyProperty.Register("Folder", typeof(string), typeof(CopyFolderActivity));
    }
}
