/*
 * Defines a workflow activity that runs one SQL command against SQL Server and keeps the outcome
 * in its own properties. Execute builds the command from CommandText and CommandType and opens a
 * connection from ConnectionString. It copies every ParameterBindings entry into the command's
 * parameters. It then either fills DataSet through a SqlDataAdapter or runs a non-query, and
 * stores the returned count in RowsAffected. CommandExecuting is raised once the connection is
 * open. CommandExecuted is raised at the end, including when the command was skipped. Most values
 * live in workflow dependency properties, while CommandText, CommandType and SourceTable are plain
 * fields.
 */
namespace ProcessMapping.Activities
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Workflow.ComponentModel;
    using System.Workflow.Runtime;
    using System.Workflow.Activities;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Design;
    using System.Workflow.ComponentModel.Serialization;

    /// <summary>
    /// Represents a Microsoft Workflow Foundation activity that can execute commands 
    /// against a SQL Server database.
    /// </summary>
    [Designer(typeof(SqlDatabaseDesigner))]
    [ToolboxBitmap(typeof(SqlDatabase), "Resources.SqlDatabase.png")]
    [ActivityValidator(typeof(SqlDatabaseValidator))]
    public class SqlDatabase : Activity
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the Sql activity class.
        /// </summary>
        public SqlDatabase()
        {
            // These two defaults match the DefaultValue attributes on ExecuteDataset and
            // CommandType, so a new activity fills a DataSet by calling a stored procedure.
            this.ExecuteDataset = true;
            this.commandType = CommandType.StoredProcedure;
            // SetReadOnlyPropertyValue is used because ParameterBindingsProperty is registered
            // ReadOnly and the property has no setter; the collection is created once here with
            // this activity as its owner.
            base.SetReadOnlyPropertyValue(ParameterBindingsProperty, new WorkflowParameterBindingCollection(this));
        }
        #endregion

        #region Activity Overrides
        /// <summary>
        /// Performs the operations that the activity represents.
        /// </summary>
        /// <param name="context">The context in which to execute.</param>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext context)
        {
            // Both strings must be non-null and non-empty. If either is missing, no database work
            // happens and RowsAffected and DataSet keep their earlier values. The activity still
            // raises CommandExecuted and closes.
            if (this.ConnectionString != null && this.ConnectionString.Length > 0 &&
                this.CommandText != null && this.CommandText.Length > 0)
            {
                // Declared outside the try so the finally block can dispose it; it stays null if
                // CreateCommand throws.
                SqlConnection cn = null;
                try
                {
                    SqlCommand cmd = this.CreateCommand();
                    cn = new SqlConnection(this.ConnectionString);
                    cmd.Connection = cn;

                    // The connection opens before CommandExecuting is raised, so a failure to open
                    // skips both events and the exception leaves Execute after the finally block
                    // runs.
                    cn.Open();
                    this.RaiseEvent(CommandExecutingEvent, this, EventArgs.Empty);

                    // Each binding's name and current value become one parameter, and AddWithValue
                    // infers the SQL type from the value. Because this runs after
                    // CommandExecuting, a handler that changes binding values still affects this
                    // run.
                    foreach (WorkflowParameterBinding binding in this.ParameterBindings)
                    {
                        cmd.Parameters.AddWithValue(binding.ParameterName, binding.Value);
                    }
                    // An existing DataSet is reused, so Fill adds to the tables it already holds
                    // across repeated runs. Only a newly created one gets the current culture as
                    // its locale.
                    if (this.DataSet == null)
                    {
                        this.DataSet = new DataSet();
                        this.DataSet.Locale = CultureInfo.CurrentCulture;
                    }

                    // The connection is already open, so Fill uses it as is.
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    // When ExecuteDataset is false, the adapter goes unused and ExecuteNonQuery
                    // returns the rows changed by INSERT, UPDATE or DELETE, or -1 for other
                    // statements.
                    if (ExecuteDataset)
                    {
                        // With a SourceTable, Fill loads the first result set into a table of that
                        // name. Without one, the adapter uses its default name "Table". In both
                        // cases the return value is the number of rows added or refreshed in the
                        // DataSet.
                        if (this.SourceTable != null && this.SourceTable.Length > 0)
                            this.RowsAffected = adapter.Fill(DataSet, SourceTable);
                        else
                            this.RowsAffected = adapter.Fill(DataSet);

                    }
                    else
                        this.RowsAffected = cmd.ExecuteNonQuery();
                }
                finally
                {
                    // Disposing closes the connection whether the command succeeded or threw.
                    if (cn != null)
                        cn.Dispose();
                }
            }

            // This sits outside the guarded block, so it also fires on the skipped path, but not
            // when an exception escapes the try.
            RaiseEvent(CommandExecutedEvent, this, EventArgs.Empty);
            // The activity finishes within this single call; it schedules no children and waits on
            // nothing.
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Reads the commandText field directly and leaves the connection unset; Execute assigns it
        /// afterwards.
        /// </summary>
        internal SqlCommand CreateCommand()
        {
            SqlCommand command = new SqlCommand(commandText);
            command.CommandType = (System.Data.CommandType)this.CommandType;
            return command;
        }
        #endregion

        // Sql properties
        #region CommandText Property

        /// <summary>
        /// Gets or sets the Transact-SQL statement or stored procedure to execute at the data source. The default value is an empty string (""). 
        /// </summary>
        [Category("Sql")]
        [Description("The Transact-SQL statement or stored procedure to execute at the data source.")]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [TypeConverter(typeof(SqlCommandTextConverter))]
        public string CommandText
        {
            get
            {
                return this.commandText;
            }
            set
            {
                this.commandText = value;
            }
        }
        /// <summary>
        /// A plain field rather than a dependency property, so it cannot be bound with an activity
        /// bind. It starts null, and Execute treats null and empty alike by skipping the command.
        /// </summary>
        private string commandText;
        #endregion

        #region CommandType Property
        /// <summary>
        /// Gets or sets a value indicating how the System.Data.SqlClient.SqlCommand.CommandText property is to be interpreted.
        /// </summary>
        [Category("Sql")]
        [Description("Specifies how a command string is interpreted.")]
        [DefaultValue(CommandType.StoredProcedure)]
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public CommandType CommandType
        {
            get
            {
                return this.commandType;
            }
            set
            {
                this.commandType = value;
            }
        }
        /// <summary>
        /// StoredProcedure treats CommandText as a procedure name, while Text treats it as a SQL
        /// statement; the constructor sets StoredProcedure.
        /// </summary>
        private CommandType commandType;
        #endregion

        #region ConnectionString Property

        /// <summary>
        /// Gets or sets the string used to open a SQL Server database.
        /// </summary>
        [Category("Sql")]
        [Description("The string used to open a SQL Server database.")]
        [ValidationOption(ValidationOption.Optional)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string ConnectionString
        {
            get
            {
                return (string)this.GetValue(SqlDatabase.ConnectionStringProperty);
            }
            set
            {
                this.SetValue(SqlDatabase.ConnectionStringProperty, value);
            }
        }
        /// <summary>
        /// As a dependency property, the connection string can be bound to another value in the
        /// workflow; Execute reads it on each run.
        /// </summary>
        public static DependencyProperty ConnectionStringProperty = DependencyProperty.Register("ConnectionString", typeof(System.String), typeof(SqlDatabase));
        #endregion

        #region DataSet Property
        /// <summary>
        /// Gets or sets the System.Data.DataSet used to fill data.
        /// </summary>
        [Category("Sql")]
        [Description("The data retrieved from a data source.")]
        [ValidationOption(ValidationOption.Optional)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(false)]
        public System.Data.DataSet DataSet
        {
            get
            {
                return (DataSet)this.GetValue(SqlDatabase.DataSetProperty);
            }
            set
            {
                this.SetValue(SqlDatabase.DataSetProperty, value);
            }
        }
        /// <summary>
        /// Hidden from the property grid, but still a dependency property, so other activities can
        /// bind to the rows this one loaded.
        /// </summary>
        public static DependencyProperty DataSetProperty = DependencyProperty.Register("DataSet", typeof(System.Data.DataSet), typeof(SqlDatabase));
        #endregion

        #region ExecuteDataset Property

        /// <summary>
        /// Gets or sets a value that determines whether the activity executes command that returns rows.
        /// </summary>
        [Category("Sql")]
        [Description("Specifies whether the activity executes command that returns rows.")]
        [ValidationOption(ValidationOption.Optional)]
        [DefaultValue(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public bool ExecuteDataset
        {
            get
            {
                return (bool)this.GetValue(SqlDatabase.ExecuteDatasetProperty);
            }
            set
            {
                this.SetValue(SqlDatabase.ExecuteDatasetProperty, value);
            }
        }
        /// <summary>
        /// Execute reads this to choose between Fill and ExecuteNonQuery.
        /// </summary>
        public static DependencyProperty ExecuteDatasetProperty = DependencyProperty.Register("ExecuteDataset", typeof(System.Boolean), typeof(SqlDatabase));
        #endregion

        #region Insert Parameters Property
        /// <summary>
        /// Gets the parameter bindings added to the System.Data.SqlClient.SqlCommand.Parameters property
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Browsable(false)]
        public WorkflowParameterBindingCollection ParameterBindings
        {
            get
            {
                // The as cast yields null instead of throwing when the stored value is not a
                // WorkflowParameterBindingCollection.
                return this.GetValue(SqlDatabase.ParameterBindingsProperty) as WorkflowParameterBindingCollection;
            }
        }
        /// <summary>
        /// ReadOnly leaves only the activity able to assign the collection. Metadata makes it a
        /// design-time value fixed in the workflow definition rather than per-instance runtime
        /// state.
        /// </summary>
        public static DependencyProperty ParameterBindingsProperty =
            DependencyProperty.Register("ParameterBindings", typeof(System.Workflow.ComponentModel.WorkflowParameterBindingCollection), typeof(SqlDatabase), new PropertyMetadata(DependencyPropertyOptions.ReadOnly | DependencyPropertyOptions.Metadata));
        #endregion

        #region RowsAffected Property
        /// <summary>
        /// Gets the number of rows affected. 
        /// </summary>
        [Category("Sql")]
        [Description("The number of rows affected. ")]
        [ValidationOption(ValidationOption.Optional)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(false)]
        public int RowsAffected
        {
            get
            {
                return (int)this.GetValue(SqlDatabase.RowsAffectedProperty);
            }
            set
            {
                this.SetValue(SqlDatabase.RowsAffectedProperty, value);
            }
        }
        /// <summary>
        /// Written by Execute on every run that reaches the command; Fill and ExecuteNonQuery give
        /// different meanings to the count.
        /// </summary>
        public static DependencyProperty RowsAffectedProperty = DependencyProperty.Register("RowsAffected", typeof(int), typeof(SqlDatabase));
        #endregion

        #region SourceTable Property

        /// <summary>
        /// Gets or sets the name of the source table to use for table mapping.
        /// </summary>
        [Category("Sql")]
        [Description("The name of the source table to use for table mapping.")]
        [ValidationOption(ValidationOption.Optional)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [TypeConverter(typeof(SqlSourceTableConverter))]
        public string SourceTable
        {
            get
            {
                return this.sourceTable;
            }
            set
            {
                this.sourceTable = value;
            }
        }

        /// <summary>
        /// Execute uses this only when it is non-empty; null or empty lets Fill pick its default
        /// table name.
        /// </summary>
        private string sourceTable;
        #endregion

        #region Events
        /// <summary>
        /// Event fires before the SQL command executes.
        /// </summary>
        [Description("Event fires before the SQL command executes.")]
        [Category("Handlers")]
        [MergableProperty(false)]
        public event EventHandler CommandExecuting
        {
            add
            {
                // Handlers are stored against CommandExecutingEvent and invoked by RaiseEvent in
                // Execute, before the parameters are added.
                this.AddHandler(CommandExecutingEvent, value);
            }
            remove
            {
                this.RemoveHandler(CommandExecutingEvent, value);
            }
        }
        /// <summary>
        /// Key under which CommandExecuting handlers are stored and raised; the registered name
        /// matches the event's name.
        /// </summary>
        public static DependencyProperty CommandExecutingEvent = DependencyProperty.Register("CommandExecuting", typeof(System.EventHandler), typeof(SqlDatabase));

        /// <summary>
        /// Event fires after the SQL command executes.
        /// </summary>
        [Description("Event fires after the SQL command executes.")]
        [Category("Handlers")]
        [MergableProperty(false)]
        public event EventHandler CommandExecuted
        {
            add
            {
                // Handlers are stored against CommandExecutedEvent and invoked at the end of
                // Execute, after the command runs or is skipped.
                this.AddHandler(CommandExecutedEvent, value);
            }
            remove
            {
                this.RemoveHandler(CommandExecutedEvent, value);
            }
        }
        public static DependencyProperty CommandExecutedEvent = DependencyProperty.Register("CommandExecuted", typeof(System.EventHandler), typeof(SqlDatabase));
        #endregion
    }
}
