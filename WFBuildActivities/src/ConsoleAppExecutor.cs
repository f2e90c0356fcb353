/*
 * Runs an external program to completion, using settings that the caller fills in through the
 * properties before calling Execute. Without shell execution the child's standard output is
 * redirected and drained to the end before waiting, so that output is consumed rather than shown;
 * with shell execution nothing is redirected. Execute blocks the caller until the process exits
 * and then releases the process handle.
 */
namespace WFBuild.Activities
{
    internal class ConsoleAppExecutor
    {
        private string fileName;
        private string arguments;
        private string workingDirectory;
        /// <summary>
        /// Defaults to false, so output is redirected unless a caller opts in.
        /// </summary>
        private bool useShellExecute=false;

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

        public string Arguments
        {
            get
            {
                return arguments;
            }
            set
            {
                arguments = value;
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return workingDirectory;
            }
            set
            {
                workingDirectory = value;
            }
        }

        public bool UseShellExecute
        {
            get
            {
                return useShellExecute;
            }
            set
            {
                useShellExecute = value;
            }
        }

        public void Execute()
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.UseShellExecute = useShellExecute;
            // Redirection is only allowed when the shell is not used, hence the guard.
            if (!useShellExecute) p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.FileName = fileName;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.WorkingDirectory = workingDirectory;
            p.Start();
            // To avoid deadlocks, always read the output stream first and then wait.
            if (!useShellExecute) p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
        }
    }
}
