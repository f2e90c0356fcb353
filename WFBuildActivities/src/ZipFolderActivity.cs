using System;
using System.Workflow.ComponentModel;
using System.ComponentModel;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace WFBuild.Activities
{
    /// <summary>
    /// Zips the files directly in Folder into a ZIP placed in that same folder; subfolders are not
    /// included.
    /// </summary>
    public class ZipFolderActivity : Activity
    {

        private string zipFileName;
        private string outputFile;
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Console.WriteLine("Zipping files in " + Folder);
            // OutputFile is only set after the activity has run.
            outputFile = Path.Combine(Folder, zipFileName);
            // An old archive is removed first so it is neither appended to nor listed among the
            // files to zip.
            if (File.Exists(outputFile)) File.Delete(outputFile);
            // Depending on the directory this could be very large and would require more attention
            // in a commercial package.

            DirectoryInfo folderDir = new DirectoryInfo(Folder);

            // Find every file (and only files, no dirs) and add it to the list.
            FileInfo[] fileInfos = folderDir.GetFiles();
            
            using (ZipOutputStream strmZipOutputStream = new ZipOutputStream(File.Create(outputFile)))
            {
                // With Zip64 off, entries larger than the classic ZIP limit cannot be written.
                strmZipOutputStream.UseZip64 = UseZip64.Off;

                byte[] buffer = new byte[4096];

                for (int i = 0; i < fileInfos.Length; i++)
                {
                    ZipEntry entry = new ZipEntry(fileInfos[i].Name);
                    // Every entry is stamped with the zipping time, not the file's own timestamp.
                    entry.DateTime = DateTime.Now;
                    strmZipOutputStream.PutNextEntry(entry);

                    using (FileStream fs = File.OpenRead(fileInfos[i].FullName))
                    {
                        // Using a fixed size buffer here makes no noticeable difference for output
                        // but keeps a lid on memory usage.
                        entry.Size = fs.Length;
                        int sourceBytes;

                        do
                        {
                            // A read of zero bytes ends the loop; writing those zero bytes is
                            // harmless.
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            strmZipOutputStream.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                        fs.Close();
                        
                    }
                }

                // Finish is important to ensure trailing information for a Zip file is appended.  Without this
                // the created file would be invalid.
                strmZipOutputStream.Finish();

                // Close is important to wrap things up and unlock the file.
                strmZipOutputStream.Close();  
            }
            return ActivityExecutionStatus.Closed;
        }

        public static DependencyProperty FolderProperty = DependencyProperty.Register("Folder", typeof(string), typeof(ZipFolderActivity));        
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The folder that will contain the ZIP file (will be appended to the base destination folder")]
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

        public string ZipFileName
        {
            get
            {
                return zipFileName;
            }
            set
            {
                zipFileName = value;
            }
        }

        public string OutputFile
        {
            get
            {
                return outputFile;
            }
        }
        
    }
}
