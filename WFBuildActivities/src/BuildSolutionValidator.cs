/*
 * Validator for BuildSolutionActivity that adds not-set errors to the base validation results. An
 * activity with no parent gets only the base results. Otherwise a bound SolutionName is accepted
 * without its value being examined, and an empty BuildConfiguration is always reported.
 */
using System;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel;

namespace WFBuild.Activities
{
    class BuildSolutionValidator :ActivityValidator
    {

        public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            BuildSolutionActivity activity = (BuildSolutionActivity)obj;
            ValidationErrorCollection validationErrors = base.Validate(manager, obj);
            if (activity.Parent == null)
                return validationErrors;

            // A bound value is only known at run time, so emptiness is checked only for a literal
            // SolutionName.
            if (!activity.IsBindingSet(BuildSolutionActivity.SolutionNameProperty))
            {
                if (String.IsNullOrEmpty(activity.SolutionName))
                    validationErrors.Add(ValidationError.GetNotSetValidationError("SolutionName"));
            }
            if (String.IsNullOrEmpty(activity.BuildConfiguration))
                validationErrors.Add(ValidationError.GetNotSetValidationError("BuildConfiguration"));
            return validationErrors;
        }

    }
}
