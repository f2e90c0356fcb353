/*
 * Offers a designer drop-down of stored procedure names for a SqlDatabase instance while still
 * accepting any typed text.
 */
using System.ComponentModel;

namespace ProcessMapping.Activities
{
    public sealed class SqlCommandTextConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Returning false makes the list suggestions only, so free Transact-SQL text stays
            // valid.
            return false;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The result stays null, meaning no suggestions, unless the instance is in stored
            // procedure mode with a non-empty connection string; in that case each call queries
            // the database.
            TypeConverter.StandardValuesCollection values = null;
            if ((context != null) && (context.Instance is SqlDatabase))
            {
                SqlDatabase database = context.Instance as SqlDatabase;
                if ((database.CommandType == CommandType.StoredProcedure) && (database.ConnectionString != null) && (database.ConnectionString.Length > 0))
                {
                    values = new TypeConverter.StandardValuesCollection(SqlDatabaseHelper.GetSprocs(database.ConnectionString));
                }
            }
            return values;
        }
    }
}
