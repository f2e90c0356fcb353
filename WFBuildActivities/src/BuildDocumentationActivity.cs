/*
 * Workflow step that generates documentation by running an external console tool against a project
 * file. The DocumentationBuilder value picks the executable and the argument form, and both
 * branches quote the project path and run the tool from the folder that holds it. The tool runs
 * through ConsoleAppExecutor, which blocks until it exits, so the step closes only after the tool
 * has finished.
 */
using System;
using System.Workflow.ComponentModel;
using System.IO;
using System.Diagnostics;

namespace WFBuild.Activities
{
    public class BuildDocumentationActivity : Activity
    {
        private string ndocProject;
        private DocumentationBuilder documentationBuilder;
        public string NdocProject
        {
            get
            {
                return ndocProject;
            }
            set
            {
                ndocProject = value;
            }
        }

        public DocumentationBuilder DocumentationBuilder
        {
            get
            {
                return documentationBuilder;
            }
            set
            {
                documentationBuilder = value;
            }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Console.WriteLine("Building documentation");
            ConsoleAppExecutor ce = new ConsoleAppExecutor();
            if (documentationBuilder == DocumentationBuilder.NDoc)
            {
                ce.FileName = @"C:\Program Files\NDoc 1.3\bin\net\1.1\NDocConsole.exe";
                ce.Arguments = "-project=\"" + ndocProject + "\"";
                // For a project path such as docs\api.ndoc the tool runs in docs.
                ce.WorkingDirectory = Path.GetDirectoryName(ndocProject);
            }
            else if (documentationBuilder == DocumentationBuilder.Sandcastle)
            {
                // With shell execution on, ConsoleAppExecutor skips redirecting and reading this
                // tool's standard output.
                ce.UseShellExecute = true;
                ce.FileName = @"C:\Program Files\EWSoftware\Sandcastle Help File Builder\SandcastleBuilderConsole.exe";
                ce.Arguments = "\""+ndocProject + "\" /v";
                ce.WorkingDirectory = Path.GetDirectoryName(ndocProject);
            }
            ce.Execute();
            return ActivityExecutionStatus.Closed;
        }
    }
}
