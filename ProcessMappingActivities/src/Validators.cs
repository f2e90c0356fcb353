/*
 * Design-time validators for user-facing steps; both skip their extra checks when the activity is
 * the workflow root. UserActivityValidator reports an unset Form, UserRoles or DisplayName. It
 * also flags each declared variable usage whose name is missing from the top-level workflow's
 * Variables. UserStageValidator warns when no roles are set and requires a DisplayName.
 */
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Compiler;

namespace ProcessMapping.Activities
{
    class BaseValidator : ActivityValidator
    {
        /// <summary>
        /// Treats null and zero-length arrays alike; an array holding only null or empty strings
        /// still counts as set.
        /// </summary>
        protected bool ArrayIsNullOrEmpty(string[] array)
        {
            if (array == null)
                return true;

            if(array.Length == 0)
                return true;

            return false;
        }
    }

    class UserActivityValidator : BaseValidator
    {
        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            UserActivity act = (UserActivity)obj;

            ValidationErrorCollection errors = base.Validate(manager, obj);

            // toplevel activities do not support the following validations.
            if (act.Parent == null)
            {
                return errors;
            }
            
            if(string.IsNullOrEmpty(act.Form))
                errors.Add(ValidationError.GetNotSetValidationError("Form"));

            if(ArrayIsNullOrEmpty(act.UserRoles))
                errors.Add(ValidationError.GetNotSetValidationError("UserRoles"));

            if(string.IsNullOrEmpty(act.DisplayName))
                errors.Add(ValidationError.GetNotSetValidationError("DisplayName"));

            // Variable names are checked only when the activity declares usages and its top-level
            // parent implements ITopLevelActivity; otherwise this check is skipped.
            if (act.VariableUsage != null)
            {
                Activity toplevelParent = act.GetTopLevelParent();
                if (toplevelParent is ITopLevelActivity)
                {
                    NameValue[] variables = ((ITopLevelActivity)toplevelParent).Variables;
                    for(int i=0;i<act.VariableUsage.Length;i++)
                    {
                        // Matching is exact and case-sensitive, so a usage named "total" against a
                        // variable "Total" yields "The variable total does not exist" with error
                        // number 1.
                        if(!ActivityHelper.VariableExists(variables, act.VariableUsage[i].Name))
                            errors.Add(new ValidationError("The variable " + act.VariableUsage[i].Name + " does not exist", 1));
                    }
                }
            }

            return errors;
        }
    }

    class UserStageValidator : BaseValidator
    {
        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            UserStage act = (UserStage)obj;
            ValidationErrorCollection errors = base.Validate(manager, obj);
            // toplevel activities do not support the following validations.
            if (act.Parent == null)
            {
                return errors;
            }

            // Fires only when both role lists are empty. The true flag makes this a warning, so
            // unlike the not-set errors it does not block compilation.
            if (ArrayIsNullOrEmpty(act.ToDoRoles) && ArrayIsNullOrEmpty(act.WatchRoles))
            {
                ValidationError error = new ValidationError("Neither ToDoRoles or WatchRoles has been set", 0, true);
                errors.Add(error);
            }

            if (string.IsNullOrEmpty(act.DisplayName))
                errors.Add(ValidationError.GetNotSetValidationError("DisplayName"));

            return errors;
        }
    }
}
