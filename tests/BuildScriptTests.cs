/*
 * Runs build scripts end to end through WorkflowExecutor and checks what they print and what they
 * leave on disk. Each test gets its own temp folder, made in the constructor and removed in
 * Dispose. Script wraps a test's activity elements in a sequential workflow root with the
 * namespace mappings, and Run redirects Console input and output around the execution. Most tests
 * go through Run, while one starts a compiled workflow type directly on a WorkflowRuntime and
 * waits for its completion event. The last two tests check that validation failures and a failing
 * activity come out of Execute as exceptions with recognisable messages. Parallel test runs are
 * switched off for the assembly because Console redirection is process-wide.
 */
using System;
using System.IO;
using System.Threading;
using System.Workflow.Runtime;
using ICSharpCode.SharpZipLib.Zip;
using WFBuild.Activities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Build scripts run through WorkflowExecutor, as WFBuild.exe runs them, in a temp folder.
/// </summary>
public class BuildScriptTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh folder, and Dispose
    /// deletes it recursively with everything the script wrote.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "wfbuild-" + Guid.NewGuid().ToString("N"));

    public BuildScriptTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    string P(string name)
    {
        return Path.Combine(dir, name);
    }

    string Write(string name, string content)
    {
        File.WriteAllText(P(name), content);
        return P(name);
    }

    string Script(string activities)
    {
        // A fresh name per script lets one test write both a child script and a parent. The ns0
        // prefix uses the clr-namespace form with an Assembly part, so the serializer loads
        // WFBuildActivities by name to find WFBuild.Activities types.
        return Write("script" + Guid.NewGuid().ToString("N") + ".xoml",
            "<SequentialWorkflowActivity x:Name=\"Root\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/workflow\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:ns0=\"clr-namespace:WFBuild.Activities;Assembly=WFBuildActivities\">"
            + activities + "</SequentialWorkflowActivity>");
    }

    /// <summary>
    /// Runs a script with the given console input and returns what it printed.
    /// </summary>
    string Run(string activities, string input = "")
    {
        string script = Script(activities);
        // The old streams are restored in finally, so a script that throws does not leave later
        // tests writing into this StringWriter or reading this input.
        TextWriter oldOut = Console.Out;
        TextReader oldIn = Console.In;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        try
        {
            // The assertions that follow depend on Execute returning only after the script has
            // finished.
            new WorkflowExecutor().Execute(script);
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
        }
        return output.ToString();
    }

    [Fact]
    public void WriteLinePrintsText()
    {
        Assert.Equal("hello" + Environment.NewLine, Run("<ns0:ConsoleWriteLineActivity x:Name=\"w\" Text=\"hello\" />"));
    }

    [Fact]
    public void PromptResponseFlowsThroughBindings()
    {
        // Trace: ask reads "typed" from the input, prefix holds "pre-", and name joins "pre-" +
        // "typed" + "-post" into "pre-typed-post". path combines that with the test folder, and
        // copy puts a.txt there, so the file ends up at P("pre-typed-post/a.txt").
        string output = Run(
            "<ns0:PromptUserActivity x:Name=\"ask\" Prompt=\"Folder?\" />"
            + "<ns0:VariableActivity x:Name=\"prefix\" Value=\"pre-\" />"
            + "<ns0:StringConcatenateActivity x:Name=\"name\" String1=\"{ActivityBind prefix,Path=Value}\" String2=\"{ActivityBind ask,Path=Response}\" String3=\"-post\" />"
            + "<ns0:PathCombineActivity x:Name=\"path\" Path1=\"" + dir + "\" Path2=\"{ActivityBind name,Path=Output}\" />"
            + "<ns0:CopyFileActivity x:Name=\"copy\" SourceFileName=\"" + Write("a.txt", "A") + "\" Folder=\"{ActivityBind path,Path=Output}\" />",
            "typed\n");
        // The prompt is printed before the response is read, so it begins the output.
        Assert.StartsWith("Folder?", output);
        Assert.Equal("A", File.ReadAllText(P("pre-typed-post/a.txt")));
    }

    [Fact]
    public void CopyFolderCopiesSubfolders()
    {
        Directory.CreateDirectory(P("src/sub/deeper"));
        Write("src/top.txt", "1");
        Write("src/sub/deeper/leaf.txt", "2");
        // The out folder does not exist beforehand, so the activity has to create the whole tree,
        // including sub/deeper.
        Run("<ns0:CopyFolderActivity x:Name=\"c\" SourceFolder=\"" + P("src") + "\" Folder=\"" + P("out") + "\" />");
        Assert.Equal("1", File.ReadAllText(P("out/top.txt")));
        Assert.Equal("2", File.ReadAllText(P("out/sub/deeper/leaf.txt")));
    }

    [Fact]
    public void DeleteFileAndFolder()
    {
        Directory.CreateDirectory(P("gone/sub"));
        Write("gone/sub/x.txt", "x");
        Write("f.txt", "f");
        // The third activity deletes a file that does not exist; Run has to finish without
        // throwing, so a missing file is tolerated.
        Run("<ns0:DeleteFileActivity x:Name=\"df\" FileName=\"" + P("f.txt") + "\" />"
            + "<ns0:DeleteFolderActivity x:Name=\"dd\" Folder=\"" + P("gone") + "\" />"
            + "<ns0:DeleteFileActivity x:Name=\"missing\" FileName=\"" + P("none.txt") + "\" />");
        Assert.False(File.Exists(P("f.txt")));
        Assert.False(Directory.Exists(P("gone")));
    }

    [Fact]
    public void ZipHoldsTheFolderFilesOnly()
    {
        Directory.CreateDirectory(P("z/sub"));
        Write("z/one.txt", "one");
        Write("z/sub/skipped.txt", "no");
        // A stale archive sits inside the folder being zipped. One entry, one.txt, shows that the
        // subfolder file and the old archive were both left out and that out.zip was replaced. A
        // relative ZipFileName is placed in Folder.
        Write("z/out.zip", "old archive");
        Run("<ns0:ZipFolderActivity x:Name=\"zip\" Folder=\"" + P("z") + "\" ZipFileName=\"out.zip\" />");
        using (ZipFile zip = new ZipFile(P("z/out.zip")))
        {
            Assert.Equal(1, zip.Count);
            ZipEntry entry = zip[0];
            Assert.Equal("one.txt", entry.Name);
            Assert.Equal("one", new StreamReader(zip.GetInputStream(entry)).ReadToEnd());
        }
    }

    [Fact]
    public void BuildSolutionBuildsProjectInProcess()
    {
        // A minimal project: OutputPath uses $(Configuration), so building with Release should
        // yield bin/Release/Hello.exe in the temp folder.
        Write("Hello.cs", "public static class Hello { public static void Main() { } }");
        Write("Hello.csproj", "<Project DefaultTargets=\"Build\" ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">"
            + "<PropertyGroup><OutputType>Exe</OutputType><AssemblyName>Hello</AssemblyName><OutputPath>bin\\$(Configuration)\\</OutputPath><TargetFrameworkVersion>v4.5</TargetFrameworkVersion></PropertyGroup>"
            + "<ItemGroup><Compile Include=\"Hello.cs\" /></ItemGroup>"
            + "<Import Project=\"$(MSBuildToolsPath)\\Microsoft.CSharp.targets\" /></Project>");
        // A bound solution name passes validation although it is empty until the run.
        Run("<ns0:VariableActivity x:Name=\"v\" Value=\"" + P("Hello.csproj") + "\" />"
            + "<ns0:BuildSolutionActivity x:Name=\"b\" SolutionName=\"{ActivityBind v,Path=Value}\" BuildConfiguration=\"Release\" SolutionVersion=\"vs2008\" />");
        Assert.True(File.Exists(P("bin/Release/Hello.exe")));
    }

    [Fact]
    public void InvokeXomlRunsChildWorkflow()
    {
        // The child script is written first so that its full path can be given as XomlFile; only
        // the child prints anything.
        string child = Script("<ns0:ConsoleWriteLineActivity x:Name=\"w\" Text=\"child ran\" />");
        Assert.Equal("child ran" + Environment.NewLine, Run("<ns0:InvokeXomlWorkflowActivity x:Name=\"i\" XomlFile=\"" + child + "\" />"));
    }

    [Fact]
    public void CompiledInvokethisPrintsInChild()
    {
        // The compiled workflow is started on a runtime directly. Start only posts work to the
        // thread pool, so completion is awaited through the event, with a 10-second limit.
        WorkflowRuntime runtime = new WorkflowRuntime();
        ManualResetEvent done = new ManualResetEvent(false);
        runtime.WorkflowCompleted += delegate { done.Set(); };
        TextWriter oldOut = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            runtime.CreateWorkflow(typeof(invokethis)).Start();
            Assert.True(done.WaitOne(10000));
        }
        finally
        {
            Console.SetOut(oldOut);
        }
        Assert.Equal("In child" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void ValidationFailuresAreListed()
    {
        // Both activities lack required properties, and one exception lists every failure, each
        // property name in quotes.
        Exception ex = Assert.Throws<Exception>(() => Run(
            "<ns0:PromptUserActivity x:Name=\"ask\" />"
            + "<ns0:BuildSolutionActivity x:Name=\"b\" />"));
        Assert.StartsWith("Validation failed:", ex.Message);
        Assert.Contains("'Prompt'", ex.Message);
        Assert.Contains("'SolutionName'", ex.Message);
        Assert.Contains("'BuildConfiguration'", ex.Message);
    }

    [Fact]
    public void FailingActivityTerminatesWorkflow()
    {
        // Copying a missing file throws inside the run, which terminates the workflow before the
        // following ConsoleWriteLineActivity. The message carries the cause's text, which names
        // the file.
        Exception ex = Assert.Throws<Exception>(() => Run(
            "<ns0:CopyFileActivity x:Name=\"c\" SourceFileName=\"" + P("missing.txt") + "\" Folder=\"" + P("o") + "\" />"
            + "<ns0:ConsoleWriteLineActivity x:Name=\"w\" Text=\"not reached\" />"));
        Assert.StartsWith("Workflow terminated - ", ex.Message);
        Assert.Contains("missing.txt", ex.Message);
    }
}
