/*
 * Validator that adds a not-set error when a PromptUserActivity with a parent has an empty Prompt;
 * an activity with no parent gets only the base results.
 */
using System;
using System.Workflow.ComponentModel.Compiler;

namespace WFBuild.Activities
{
    class PromptUserValidator : ActivityValidator
    {

        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            PromptUserActivity activity = (PromptUserActivity)obj;
            ValidationErrorCollection validationErrors = base.Validate(manager, obj);
            if (activity.Parent == null)
                return validationErrors;

            if (String.IsNullOrEmpty(activity.Prompt))
                validationErrors.Add(ValidationError.GetNotSetValidationError("Prompt"));
            return validationErrors;
        }

    }
}
