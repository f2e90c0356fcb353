/*
 * Checks an alert activity when its workflow is validated. It starts from the base validator's
 * results and skips further checks when the activity has no parent. Otherwise it requires a Form
 * and at least one non-empty role list, either the to-do roles or the watch roles.
 */
using System.Workflow.ComponentModel.Compiler;

namespace ProcessMapping.Activities
{
    class AlertActivityValidator: BaseValidator
    {
        #region IActivityValidator Members

        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            // The direct cast throws InvalidCastException if this validator is attached to any
            // type other than AlertActivity.
            AlertActivity alertActivity = (AlertActivity)obj;

            ValidationErrorCollection validationErrors = base.Validate(manager, obj);

            // If the activity has no parent, don't validate
            if (null == alertActivity.Parent)
            {
                return validationErrors;
            }

            // Form needs to be set
            if (string.IsNullOrEmpty(alertActivity.Form))
            {
                validationErrors.Add(ValidationError.GetNotSetValidationError("Form"));
            }

            // Neither ToDoRoles or WatchRoles is set
            if (ArrayIsNullOrEmpty(alertActivity.ToDoRoles) && ArrayIsNullOrEmpty(alertActivity.WatchRoles))
            {
                // The third argument marks this entry as a warning rather than an error, unlike
                // the not-set result added for a missing Form.
                ValidationError validationError = new ValidationError("Neither ToDoRoles or WatchRoles has been set", 0, true);
                validationErrors.Add(validationError);
            }

            return validationErrors;
        }

        #endregion
    }
}
