/*
 * Workflow step that rebuilds a solution, choosing the build route from SolutionVersion and
 * ProjectName. The older version is built by launching the IDE executable with a rebuild switch.
 * The newer one goes through the IDE only for setup projects (names ending in vdproj) and
 * otherwise through the in-process MSBuild engine with the Configuration property set.
 * SolutionName and ProjectName are dependency properties, so they can be bound to other values in
 * the workflow, while BuildConfiguration and SolutionVersion are plain fields.
 */
using System;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Build.BuildEngine;

namespace WFBuild.Activities {
    /// <summary>
    /// Attaches BuildSolutionValidator, which requires a solution name (unless it is bound) and a
    /// build configuration.
    /// </summary>
    [ActivityValidator(typeof(BuildSolutionValidator))]
    public class BuildSolutionActivity : Activity {
        public BuildSolutionActivity() {
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            Console.WriteLine("Building solution " + SolutionName);
            /* Note:
             * To build setup projects, it's necessary to configure the Build environment for the .msi to work well
             * In order to do this, go to Tools->Options->Projects and Solutions->Build and Run. Then,
             * set the Minimal Verbosity to Maximum. This will enable you to see the command-line executed by the visual studio IDE.
             * That command-line is the one we have to execute from this milestone 
             */
            if (solutionVersion == SolutionVersion.vs2003) {
                ConsoleAppExecutor ce = new ConsoleAppExecutor();
                ce.FileName = @"C:\Program Files\Microsoft Visual Studio .NET 2003\Common7\IDE\devenv.exe";
                // With SolutionName app.sln and configuration Release this gives "app.sln"
                // /rebuild Release, and a ProjectName appends /project "name"; the configuration
                // itself is not quoted.
                ce.Arguments = "\"" + SolutionName + "\" /rebuild " + buildConfiguration;
                if (!String.IsNullOrEmpty(ProjectName)) ce.Arguments += " /project \"" + ProjectName + "\"";
                ce.Execute();
            }
            else if (solutionVersion == SolutionVersion.vs2008) {
                // Only setup projects take the IDE route here; the null check comes first because
                // EndsWith on a null ProjectName would throw.
                if (ProjectName != null && ProjectName.EndsWith("vdproj")) {
                    ConsoleAppExecutor ce = new ConsoleAppExecutor();
                    ce.FileName = @"C:\Program Files\Microsoft Visual Studio 9.0\Common7\IDE\devenv.exe";
                    // This route uses /build rather than the /rebuild used for the older version.
                    ce.Arguments = "\"" + SolutionName + "\" /build " + buildConfiguration;
                    if (!String.IsNullOrEmpty(ProjectName)) ce.Arguments += " /project \"" + ProjectName + "\"";
                    ce.Execute();
                }
                else {
                    // Builds the whole solution file in-process; ProjectName is not used on this
                    // route, and the Rebuild target cleans before building.
                    Engine engine = new Engine();
                    try {
                        engine.RegisterLogger(new ConsoleLogger());
                        BuildPropertyGroup propGroup = new BuildPropertyGroup();
                        // Passed as a global property, so every project in the solution builds
                        // with the same Configuration.
                        propGroup.SetProperty("Configuration", buildConfiguration);
                        engine.BuildProjectFile(SolutionName, new string[] { "Rebuild" }, propGroup);
                    }
                    finally {
                        // Runs even when the build throws, releasing the engine's loggers.
                        engine.UnregisterAllLoggers();
                    }
                }
            }
            return ActivityExecutionStatus.Closed;
        }

        [Description("The full path of the solution file to build")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string SolutionName {
            get {
                return (string)base.GetValue(SolutionNameProperty);
            }
            set {
                base.SetValue(SolutionNameProperty, value);
            }

        }

        [Description("The full path of the project within the solution to build (not required)")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ProjectName {
            get {
                return (string)base.GetValue(ProjectNameProperty);
            }
            set {
                base.SetValue(ProjectNameProperty, value);
            }
        }

        /// <summary>
        /// A plain field-backed property that holds a literal value rather than a binding.
        /// </summary>
        public string BuildConfiguration {
            get {
                return buildConfiguration;
            }
            set {
                buildConfiguration = value;
            }
        }

        /// <summary>
        /// Defaults to vs2003, the enum's zero value, when it is never set.
        /// </summary>
        public SolutionVersion SolutionVersion {
            get {
                return solutionVersion;
            }
            set {
                solutionVersion = value;
            }
        }

        /// <summary>
        /// These registrations back SolutionName and ProjectName; the validator checks IsBindingSet
        /// on SolutionNameProperty.
        /// </summary>
        public static DependencyProperty SolutionNameProperty = DependencyProperty.Register("SolutionName", typeof(string), typeof(BuildSolutionActivity));
        public static DependencyProperty ProjectNameProperty = DependencyProperty.Register("ProjectName", typeof(string), typeof(BuildSolutionActivity));

        private string buildConfiguration;
        private SolutionVersion solutionVersion;
    }
}
