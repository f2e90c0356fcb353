/*
 * Gives a string property a drop-down of table names read through the SqlDatabase activity's
 * connection string. The list is not exclusive, so a name that is not in it can still be typed.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Design;

namespace ProcessMapping.Activities
{
    public sealed class SqlSourceTableConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        /// <summary>
        /// Returns null, meaning no drop-down entries, when there is no context, the edited object
        /// is not a SqlDatabase, or its connection string is null or empty.
        /// </summary>
        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            System.ComponentModel.TypeConverter.StandardValuesCollection values = null;

            if (context != null && context.Instance is SqlDatabase)
            {
                SqlDatabase database = context.Instance as SqlDatabase;
                if (database.ConnectionString != null && database.ConnectionString.Length > 0)
                    values = new System.ComponentModel.TypeConverter.StandardValuesCollection(SqlDatabaseHelper.GetTables(database.ConnectionString));
            }
            return values;
        }
    }
}
