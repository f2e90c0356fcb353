/*
 * Exercises the SqlDatabase workflow activity end to end against a live database reached through
 * ConnectionString, with xUnit building a fresh instance per test so the constructor resets the
 * data each time. Workflow tests assign TestSequence.Build a delegate that adds configured
 * activities, start the sequence through TestHost, and read outcomes from WaitFor. Designer tests
 * instead pass an activity through SqlDatabaseDesigner's property filter and inspect the
 * descriptors it leaves. The remaining tests check the lists the CommandText and SourceTable
 * converters offer, and the rule that ConnectionString must be set or bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;
using ProcessMapping.Activities;
using Xunit;
using CommandType = ProcessMapping.Activities.CommandType;

/// <summary>
/// SqlDatabase against the SQL Server stand-in (stubs/TdsListener), which .ci/run starts.
/// </summary>
public class SqlDatabaseTests
{
    /// <summary>
    /// Read once from the environment, falling back to a local default when the variable is unset;
    /// every activity built through Database shares it.
    /// </summary>
    static readonly string ConnectionString = Environment.GetEnvironmentVariable("WORKFLOWS_SQL_CONNECTION")
        ?? "Data Source=localhost,1433;Initial Catalog=workflows;User ID=sa;Password=workflows";

    public SqlDatabaseTests()
    {
        using (SqlConnection connection = new SqlConnection(ConnectionString))
        {
            connection.Open();
            // IF NOT EXISTS and CREATE OR REPLACE keep the schema setup repeatable, while the
            // DELETE clears rows an earlier test inserted.
            new SqlCommand("CREATE TABLE IF NOT EXISTS SqlItems (Name NVARCHAR(50), Amount INT); DELETE FROM SqlItems; " +
                "CREATE OR REPLACE PROCEDURE SqlItemsOver(IN minimum INT) SELECT Name, Amount FROM SqlItems WHERE Amount > minimum ORDER BY Name", connection).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Only fills in the common settings; callers still choose ExecuteDataset, bindings and event
    /// handlers.
    /// </summary>
    static SqlDatabase Database(string name, CommandType type, string commandText)
    {
        SqlDatabase database = new SqlDatabase();
        database.Name = name;
        database.ConnectionString = ConnectionString;
        database.CommandType = type;
        database.CommandText = commandText;
        return database;
    }

    /// <summary>
    /// Does what a designer host would: it collects the component's properties keyed by name, then
    /// lets the designer add or remove entries, so the returned table is what a property grid would
    /// show.
    /// </summary>
    static IDictionary DesignerProperties(SqlDatabase database)
    {
        IDesigner designer = new SqlDatabaseDesigner();
        designer.Initialize(database);
        Hashtable properties = new Hashtable();
        foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(database))
            properties[property.Name] = property;
        ((IDesignerFilter)designer).PreFilterProperties(properties);
        return properties;
    }

    [Fact]
    public void TextCommandRunsWithItsBindingsThenFillsTheDataSet()
    {
        SqlDatabase insert = null, select = null;
        List<string> events = new List<string>();
        // TestSequence passes itself to Build; the activities are kept in locals so the assertions
        // can read them after the workflow finishes.
        TestSequence.Build = delegate(TestSequence flow)
        {
            // @Name is fixed up front, @Amount is set only in CommandExecuting, and @Other is
            // bound to TestSequence.Name, so the rows inserted are ('direct', 1) and
            // ('TestSequence', 2).
            insert = Database("insert", CommandType.Text, "INSERT INTO SqlItems (Name, Amount) VALUES (@Name, @Amount), (@Other, 2)");
            insert.ExecuteDataset = false;
            insert.ParameterBindings.Add(new WorkflowParameterBinding("@Name"));
            insert.ParameterBindings["@Name"].Value = "direct";
            insert.ParameterBindings.Add(new WorkflowParameterBinding("@Amount"));
            insert.ParameterBindings.Add(new WorkflowParameterBinding("@Other"));
            insert.ParameterBindings["@Other"].SetBinding(WorkflowParameterBinding.ValueProperty, new ActivityBind("TestSequence", "Name"));
            // Assigning @Amount here still reaches the command, which shows the handler runs
            // before execution.
            insert.CommandExecuting += delegate { events.Add("executing"); insert.ParameterBindings["@Amount"].Value = 1; };
            // RowsAffected is already 2 when this fires, one row per VALUES tuple.
            insert.CommandExecuted += delegate { events.Add("executed " + insert.RowsAffected); };
            select = Database("select", CommandType.Text, "SELECT Name, Amount FROM SqlItems ORDER BY Name");
            // SourceTable names the DataTable filled inside DataSet.
            select.SourceTable = "Items";
            flow.Activities.Add(insert);
            flow.Activities.Add(select);
        };
        TestHost host = new TestHost().Start(typeof(TestSequence));
        Assert.Equal("completed", host.WaitFor(1));

        Assert.Equal(new string[] { "executing", "executed 2" }, events.ToArray());
        // For the SELECT, RowsAffected counts the two rows read, and the test expects ORDER BY
        // Name to put 'direct' first.
        Assert.Equal(2, select.RowsAffected);
        DataTable items = select.DataSet.Tables["Items"];
        Assert.Equal(new object[] { "direct", 1 }, items.Rows[0].ItemArray);
        Assert.Equal(new object[] { "TestSequence", 2 }, items.Rows[1].ItemArray);
    }

    [Fact]
    public void StoredProcedureRunsWithDesignerSetParameterIntoTheDefaultTable()
    {
        using (SqlConnection connection = new SqlConnection(ConnectionString))
        {
            connection.Open();
            // Amounts 1 and 5 straddle the minimum of 2 set below, so the procedure should return
            // only 'high'.
            new SqlCommand("INSERT INTO SqlItems VALUES ('low', 1), ('high', 5)", connection).ExecuteNonQuery();
        }
        SqlDatabase over = null;
        TestSequence.Build = delegate(TestSequence flow)
        {
            // The @minimum property is only offered by the designer, so it is fetched through
            // DesignerProperties and given the value 2.
            over = Database("over", CommandType.StoredProcedure, "SqlItemsOver");
            ((PropertyDescriptor)DesignerProperties(over)["@minimum"]).SetValue(over, 2);
            flow.Activities.Add(over);
        };
        TestHost host = new TestHost().Start(typeof(TestSequence));
        Assert.Equal("completed", host.WaitFor(1));

        Assert.Equal(1, over.RowsAffected);
        // With no SourceTable set, the result lands in a table named Table.
        Assert.Equal("high", over.DataSet.Tables["Table"].Rows[0]["Name"]);
    }

    [Fact]
    public void SqlErrorEndsTheWorkflowWithItsMessage()
    {
        bool executed = false;
        TestSequence.Build = delegate(TestSequence flow)
        {
            // The missing table makes execution fail: the host reports the error text first and
            // the termination second, and CommandExecuted is never raised.
            SqlDatabase broken = Database("broken", CommandType.Text, "DELETE FROM NoSuchTable");
            broken.ExecuteDataset = false;
            broken.CommandExecuted += delegate { executed = true; };
            flow.Activities.Add(broken);
        };
        TestHost host = new TestHost().Start(typeof(TestSequence));
        Assert.Contains("NoSuchTable' doesn't exist", (string)host.WaitFor(1));
        Assert.StartsWith("terminated ", (string)host.WaitFor(1));
        Assert.False(executed);
    }

    [Fact]
    public void DesignerShowsOneSettablePropertyPerParameter()
    {
        // A text command gets one property per @ parameter in its text; with ExecuteDataset off,
        // DataSet and SourceTable are expected to be absent.
        SqlDatabase text = Database("text", CommandType.Text, "UPDATE SqlItems SET Amount=@Amount WHERE Name=@Name");
        text.ExecuteDataset = false;
        IDictionary properties = DesignerProperties(text);
        Assert.Equal(typeof(string), ((PropertyDescriptor)properties["@Name"]).PropertyType);
        Assert.True(properties.Contains("@Amount"));
        Assert.False(properties.Contains("DataSet"));
        Assert.False(properties.Contains("SourceTable"));

        PropertyDescriptor name = (PropertyDescriptor)properties["@Name"];
        ActivityBind bind = new ActivityBind("other", "Output");
        // A parameter property accepts either an ActivityBind or a plain value and returns what
        // was stored; null removes the parameter from ParameterBindings.
        name.SetValue(text, bind);
        Assert.Same(bind, name.GetValue(text));
        name.SetValue(text, "ann");
        Assert.Equal("ann", name.GetValue(text));
        name.SetValue(text, null);
        Assert.False(text.ParameterBindings.Contains("@Name"));

        // For a stored procedure the properties follow the procedure's declared parameters, so
        // @minimum is typed int and @RETURN_VALUE appears as well.
        properties = DesignerProperties(Database("sproc", CommandType.StoredProcedure, "SqlItemsOver"));
        Assert.Equal(typeof(int), ((PropertyDescriptor)properties["@minimum"]).PropertyType);
        Assert.True(properties.Contains("@RETURN_VALUE"));
        Assert.True(properties.Contains("DataSet"));

        // A connection string that cannot be used leaves the designer without parameter properties
        // instead of throwing.
        SqlDatabase malformed = Database("malformed", CommandType.StoredProcedure, "SqlItemsOver");
        malformed.ConnectionString = "not a connection string";
        Assert.False(DesignerProperties(malformed).Contains("@minimum"));
    }

    /// <summary>
    /// Minimal context whose only job is to hand the activity to the converters; it offers no
    /// container, descriptor or services.
    /// </summary>
    class Context : ITypeDescriptorContext
    {
        public Context(object instance) { Instance = instance; }
        public object Instance { get; private set; }
        public IContainer Container { get { return null; } }
        public PropertyDescriptor PropertyDescriptor { get { return null; } }
        public bool OnComponentChanging() { return true; }
        public void OnComponentChanged() { }
        public object GetService(Type serviceType) { return null; }
    }

    [Fact]
    public void ConvertersListStoredProceduresAndTables()
    {
        SqlDatabase database = Database("list", CommandType.StoredProcedure, "");
        // The converters query the activity's database: CommandText lists procedures, while
        // SourceTable lists tables but not procedures.
        Assert.Contains("SqlItemsOver", new SqlCommandTextConverter().GetStandardValues(new Context(database)).Cast<object>());
        Assert.Contains("SqlItems", new SqlSourceTableConverter().GetStandardValues(new Context(database)).Cast<object>());
        Assert.DoesNotContain("SqlItemsOver", new SqlSourceTableConverter().GetStandardValues(new Context(database)).Cast<object>());

        database.CommandType = CommandType.Text;
        // Text commands get no standard values, so the converter returns null.
        Assert.Null(new SqlCommandTextConverter().GetStandardValues(new Context(database)));
    }

    [Fact]
    public void NestedSqlDatabaseNeedsAConnectionStringOrItsBinding()
    {
        // An activity with nothing set fails validation when the workflow is created, and the
        // first error names ConnectionString.
        TestSequence.Build = delegate(TestSequence flow) { flow.Activities.Add(new SqlDatabase()); };
        WorkflowValidationFailedException ex = Assert.Throws<WorkflowValidationFailedException>(delegate { new WorkflowRuntime().CreateWorkflow(typeof(TestSequence)); });
        Assert.Equal("Property 'ConnectionString' is not set.", ex.Errors[0].ErrorText);

        TestSequence.Build = delegate(TestSequence flow)
        {
            SqlDatabase bound = new SqlDatabase();
            // Binding ConnectionString instead of setting it passes validation, so CreateWorkflow
            // returns without throwing.
            bound.SetBinding(SqlDatabase.ConnectionStringProperty, new ActivityBind("TestSequence", "Name"));
            flow.Activities.Add(bound);
        };
        new WorkflowRuntime().CreateWorkflow(typeof(TestSequence));
    }
}
