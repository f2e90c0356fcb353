// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel.Compiler): the
// validators that run when a workflow is created, and their errors. Written from this
// repository's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace System.Workflow.ComponentModel.Compiler
{
    public class ValidationError
    {
        private string errorText;
        private int errorNumber;
        private bool isWarning;

        public ValidationError(string errorText, int errorNumber)
            : this(errorText, errorNumber, false)
        {
        }

        public ValidationError(string errorText, int errorNumber, bool isWarning)
        {
            this.errorText = errorText;
            this.errorNumber = errorNumber;
            this.isWarning = isWarning;
        }

        public string ErrorText
        {
            get { return errorText; }
        }

        public bool IsWarning
        {
            get { return isWarning; }
        }

        public static ValidationError GetNotSetValidationError(string propertyName)
        {
            return new ValidationError("Property '" + propertyName + "' is not set.", 0);
        }

        public override string ToString()
        {
            return (isWarning ? "warning " : "error ") + errorNumber + ": " + errorText;
        }
    }

    public sealed class ValidationErrorCollection : Collection<ValidationError>
    {
        public ValidationErrorCollection()
        {
        }

        public ValidationErrorCollection(IEnumerable<ValidationError> errors)
        {
            foreach (ValidationError error in errors)
                Add(error);
        }
    }

    public class ValidationManager
    {
        internal ValidationManager()
        {
        }

        /// <summary>
        /// Runs the validator named by each activity's ActivityValidatorAttribute and throws
        /// WorkflowValidationFailedException when any of their errors is not a warning.
        /// </summary>
        internal void ValidateWorkflow(Activity root)
        {
            ValidationErrorCollection errors = new ValidationErrorCollection();
            bool failed = false;
            foreach (Activity activity in root.Descendants())
            {
                object[] attributes = activity.GetType().GetCustomAttributes(typeof(ActivityValidatorAttribute), true);
                if (attributes.Length == 0)
                    continue;
                ActivityValidator validator = (ActivityValidator)Activator.CreateInstance(((ActivityValidatorAttribute)attributes[0]).ValidatorType, true);
                foreach (ValidationError error in validator.Validate(this, activity))
                {
                    errors.Add(error);
                    failed |= !error.IsWarning;
                }
            }
            if (failed)
                throw new WorkflowValidationFailedException(errors);
        }
    }

    public class ActivityValidator
    {
        /// <summary>
        /// This stub returns no errors. The framework's validator also checks the activity's own
        /// properties, such as its name.
        /// </summary>
        public virtual ValidationErrorCollection Validate(ValidationManager manager, object obj)
        {
            return new ValidationErrorCollection();
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ActivityValidatorAttribute : Attribute
    {
        private Type validatorType;

        public ActivityValidatorAttribute(Type validatorType)
        {
            this.validatorType = validatorType;
        }

        public Type ValidatorType
        {
            get { return validatorType; }
        }
    }

    public enum ValidationOption
    {
        None,
        Optional,
        Required
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidationOptionAttribute : Attribute
    {
        /// <summary>
        /// The option is dropped and no ValidationOption property is kept, unlike the framework
        /// attribute, which exposes it.
        /// </summary>
        public ValidationOptionAttribute(ValidationOption validationOption)
        {
        }
    }

    /// <summary>
    /// Names the markup file a compiled workflow class was generated from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WorkflowMarkupSourceAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored. The framework attribute keeps them as FileName and
        /// MD5Digest.
        /// </summary>
        public WorkflowMarkupSourceAttribute(string fileName, string md5Digest)
        {
        }
    }

    public class WorkflowValidationFailedException : Exception
    {
        private ValidationErrorCollection errors;

        public WorkflowValidationFailedException(ValidationErrorCollection errors)
            : base(Describe(errors))
        {
            this.errors = errors;
        }

        public ValidationErrorCollection Errors
        {
            get { return errors; }
        }

        static string Describe(ValidationErrorCollection errors)
        {
            StringBuilder message = new StringBuilder("The workflow failed validation.");
            foreach (ValidationError error in errors)
                message.Append(Environment.NewLine).Append(error.ToString());
            return message.ToString();
        }
    }
}
