using System;
using WFBuild.Activities;

namespace WFBuild
{
    /// <summary>
    /// Runs the build script named on the command line: WFBuild.exe script.xoml
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: WFBuild.exe script.xoml");
                return 2;
            }
            try
            {
                new WorkflowExecutor().Execute(args[0]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
