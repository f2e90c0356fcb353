[System.Workflow.ComponentModel.Compiler.WorkflowMarkupSource("C:\\Users\\sampleuser\\AppData\\Local\\Temp\\temp.xoml", "32AB7C80E4503E205E7718416B5C0500")]
public partial class invokethis: System.Workflow.Activities.SequentialWorkflowActivity
{
    /// <summary>
    /// Builds the workflow's activity tree when it is constructed.
    /// </summary>
    public invokethis()
    {
        // Adds the single console-writing child activity, so running this workflow prints only the
        // text set there.
        this.InitializeComponent();
    }

    /// <summary>
    /// Activities can be added only while CanModifyActivities is true, so it is reset afterwards.
    /// </summary>
    private void InitializeComponent()
    {
        this.CanModifyActivities = true;
        #pragma warning disable 1591
        this.consoleWriteLineActivity1 = new global::WFBuild.Activities.ConsoleWriteLineActivity();
        ((System.Workflow.ComponentModel.Activity)(this.consoleWriteLineActivity1)).Name = "consoleWriteLineActivity1";
        this.consoleWriteLineActivity1.Text = "In child";
        this.Activities.Add(this.consoleWriteLineActivity1);
        this.Name = "Workflow";
        #pragma warning restore 1591
        this.CanModifyActivities = false;

    }

    /// <summary>
    /// Assigned and added to Activities in InitializeComponent.
    /// </summary>
    private WFBuild.Activities.ConsoleWriteLineActivity consoleWriteLineActivity1;
}
