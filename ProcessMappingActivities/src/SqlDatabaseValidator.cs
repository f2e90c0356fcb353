/*
 * Validates a SqlDatabase activity placed inside a workflow. On top of the base checks, it reports
 * a not-set error when the connection string is empty and not bound. A SqlDatabase that is itself
 * the root gets only the base checks.
 */
using System.Drawing.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Activities;
using System.Data.SqlClient;

namespace ProcessMapping.Activities
{
    public sealed class SqlDatabaseValidator : ActivityValidator
    {
        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            SqlDatabase activity = obj as SqlDatabase;
            ValidationErrorCollection validationErrors = new ValidationErrorCollection(base.Validate(manager, obj));

            // lets not validate references in top-level activities. Optional/Recommended validation options are not supported in top-level
            if (activity.Parent == null)
            {
                return validationErrors;
            }

            // A binding counts as set, so an empty literal connection string with an ActivityBind
            // attached passes.
            if ((activity.ConnectionString == null || activity.ConnectionString.Length == 0) && activity.GetBinding(SqlDatabase.ConnectionStringProperty) == null)
                validationErrors.Add(ValidationError.GetNotSetValidationError(SqlDatabase.ConnectionStringProperty.Name)); // add error for unbinded property

            return validationErrors;
        }
    }
}
