/*
 * Database helpers for designer support: they build parameter lists for text or stored procedure
 * commands, list procedures and tables, and map SQL types to CLR types. Text commands get their
 * parameters from scanning the command text. Stored procedure commands get theirs by opening a
 * connection and asking the server. The listing methods share one reader-based query routine, and
 * each opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace ProcessMapping.Activities
{
    internal static class SqlDatabaseHelper
    {
        /// <summary>
        /// Selects stored procedures (xtype 'P'), excluding names beginning with "dt_". It keeps
        /// only objects for which permissions() reports some right, and sorts them by name.
        /// </summary>
        private const string SprocListCommandText = "SELECT name FROM sysobjects WHERE xtype='P' AND left(name,3) <> 'dt_' AND permissions(id) != 0 ORDER BY name";

        /// <summary>
        /// Same filter for user tables (xtype 'U'), without the "dt_" exclusion.
        /// </summary>
        private const string TableListCommandText = "SELECT name FROM sysobjects WHERE xtype='U' AND permissions(id) != 0 ORDER BY name";

        /// <summary>
        /// Does nothing unless the command is a non-empty Text command. Every token beginning with
        /// "@" becomes a parameter with a DBNull value, one per occurrence, so a name used twice is
        /// added twice.
        /// </summary>
        internal static void GetTextParameters(SqlCommand command)
        {
            if (command.CommandText != null && command.CommandText.Length > 0 && command.CommandType == System.Data.CommandType.Text)
            {
                // Every character other than word characters, the fullwidth low line, "_", "@",
                // "#" and "$" becomes a space. For example, "WHERE id=@id AND n=@name" splits into
                // WHERE, id, @id, AND, n and @name, which yields the parameters @id and @name.
                string commandText = Regex.Replace(command.CommandText, @"[^\w\uff3f_@#\$]", " ");
                string[] tokens = commandText.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // Existing parameters are cleared only when the text produced at least one token;
                // otherwise they are left as they were.
                if (tokens.Length > 0)
                {
                    command.Parameters.Clear();
                    foreach (string token in tokens)
                    {
                        if (token.StartsWith("@", StringComparison.Ordinal))
                            command.Parameters.AddWithValue(token, DBNull.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Commands that are not stored procedures are left unchanged. DeriveParameters needs the
        /// open connection assigned here; it replaces the command's parameter list with the
        /// server's definition.
        /// </summary>
        internal static void GetSprocParameters(SqlCommand command, string connectionString)
        {
            SqlConnection connection = null;
            if (command.CommandType == System.Data.CommandType.StoredProcedure)
            {
                try
                {
                    connection = new SqlConnection(connectionString);
                    command.Connection = connection;
                    connection.Open();
                    SqlCommandBuilder.DeriveParameters(command);
                }
                finally
                {
                    // The connection is disposed even when Open or DeriveParameters throws, and
                    // the exception still propagates to the caller.
                    if (connection != null)
                        connection.Dispose();
                }
            }
        }

        internal static List<string> GetSprocs(string connectionString)
        {
            return GetSqlObjectNames(connectionString, SqlDatabaseHelper.SprocListCommandText);
        }

        internal static List<string> GetTables(string connectionString)
        {
            return GetSqlObjectNames(connectionString, SqlDatabaseHelper.TableListCommandText);
        }

        /// <summary>
        /// Each SqlDbType maps to the CLR type its values read as; for example, Timestamp maps to
        /// byte[] and SmallDateTime maps to DateTime.
        /// </summary>
        internal static Type GetType(SqlDbType sqlDbType)
        {
            switch (sqlDbType)
            {
                case SqlDbType.BigInt:
                    return typeof(Int64);

                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp:
                case SqlDbType.VarBinary:
                    return typeof(byte[]);

                case SqlDbType.TinyInt:
                    return typeof(byte);

                case SqlDbType.Bit:
                    return typeof(bool);

                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                case SqlDbType.Xml:
                    return typeof(string);

                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                    return typeof(DateTime);

                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    return typeof(decimal);

                case SqlDbType.Float:
                    return typeof(double);

                case SqlDbType.Int:
                    return typeof(int);

                case SqlDbType.Real:
                    return typeof(float);

                case SqlDbType.UniqueIdentifier:
                    return typeof(Guid);

                case SqlDbType.SmallInt:
                    return typeof(Int16);

                // Variant, Udt and any type not listed above, such as Date or DateTimeOffset, fall
                // back to object.
                case SqlDbType.Variant:
                case SqlDbType.Udt:
                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// Runs a single-column query and collects column 0 as strings. The reader is disposed
        /// before the connection, and both are disposed when the query throws.
        /// </summary>
        static List<string> GetSqlObjectNames(string connectionString, string commandText)
        {
            SqlConnection connection = null;
            SqlDataReader reader = null;
            List<string> sqlObjects = null;
            try
            {
                connection = new SqlConnection(connectionString);
                SqlCommand command = connection.CreateCommand();
                command.CommandText = commandText;
                connection.Open();
                reader = command.ExecuteReader();
                // When there are no rows, sqlObjects stays null, so callers get null rather than
                // an empty list.
                if (reader.HasRows)
                {
                    sqlObjects = new List<string>();
                    while (reader.Read())
                        sqlObjects.Add(reader.GetString(0));
                }

                return sqlObjects;
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();

                if (connection != null)
                    connection.Dispose();
            }
        }
    }
}
