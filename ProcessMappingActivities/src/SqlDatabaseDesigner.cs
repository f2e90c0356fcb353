/*
 * Designer for the SqlDatabase activity that reshapes its property grid. Each time properties are
 * gathered, it asks for the command's parameters and adds one grid entry per parameter. It then
 * drops the DataSet and SourceTable entries when ExecuteDataset is off. Changing the connection
 * string, command text, command type or ExecuteDataset forces the grid to rebuild, so these
 * entries follow the current settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace ProcessMapping.Activities
{
    public sealed class SqlDatabaseDesigner : ActivityDesigner
    {
        protected override void PreFilterProperties(IDictionary properties)
        {
            base.PreFilterProperties(properties);
            // Parameter entries are added after the base set, so one replaces any base property
            // stored under the same key.
            UpdateSqlParametersList(properties);
            UpdateDynamicProperties(properties);
        }

        private void UpdateSqlParametersList(IDictionary properties)
        {
            if (Activity != null && Activity is SqlDatabase)
            {
                SqlDatabase database = Activity as SqlDatabase;

                // An InvalidOperationException, ArgumentException or SqlException from discovery,
                // such as a bad connection string or an unreachable server, ends discovery quietly
                // so the property grid still opens.
                try
                {
                    // Discovery runs only when both the connection string and the command text are
                    // non-empty; otherwise no parameter entries are added.
                    if (database.ConnectionString != null && database.ConnectionString.Length > 0 && database.CommandText != null && database.CommandText.Length > 0)
                    {
                        SqlCommand command = database.CreateCommand();

                        // Stored procedures are looked up with the connection string, text
                        // commands are handled from the command alone, and any other command type
                        // adds no parameters.
                        switch (database.CommandType)
                        {
                            case CommandType.StoredProcedure:
                                SqlDatabaseHelper.GetSprocParameters(command, database.ConnectionString);
                                break;
                            case CommandType.Text:
                                SqlDatabaseHelper.GetTextParameters(command);
                                break;
                        }

                        if (command.Parameters != null && command.Parameters.Count > 0)
                        {
                            for (int i = 0; i < command.Parameters.Count; i++)
                            {
                                string parameterName = command.Parameters[i].ParameterName;
                                // Maps the SqlDbType to a CLR type so the generated grid entry has
                                // a .NET property type.
                                Type parameterType = SqlDatabaseHelper.GetType(command.Parameters[i].SqlDbType);

                                // ParenthesizePropertyName shows the name in parentheses, which
                                // also places these entries at the top of an alphabetical grid.
                                PropertyDescriptor descriptor = new SqlParameterPropertyDescriptor(parameterName, parameterType, new Attribute[] { new ParenthesizePropertyNameAttribute(true) });
                                properties[descriptor.Name] = descriptor;
                            }
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (SqlException)
                {
                }
            }
        }

        private void UpdateDynamicProperties(IDictionary properties)
        {
            if (Activity != null && Activity is SqlDatabase)
            {
                SqlDatabase database = Activity as SqlDatabase;

                // With ExecuteDataset off, the dataset-related settings are hidden from the grid.
                if (!database.ExecuteDataset)
                {
                    properties.Remove("DataSet");
                    properties.Remove("SourceTable");
                }
            }
        }

        protected override void OnActivityChanged(ActivityChangedEventArgs e)
        {
            base.OnActivityChanged(e);
            if (e.Member != null)
            {
                // Only these four members affect the generated entries. Refresh makes the type
                // descriptor rebuild the property list, which runs PreFilterProperties again.
                if (e.Member.Name == "ConnectionString" || e.Member.Name == "CommandText" || e.Member.Name == "CommandType" || e.Member.Name == "ExecuteDataset")
                    TypeDescriptor.Refresh(e.Activity);
            }
        }
    }
}
