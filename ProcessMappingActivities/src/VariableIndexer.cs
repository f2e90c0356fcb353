/*
 * Access by name to a top-level workflow's variables. The indexer scans the owner's Variables
 * array on every call, and an unknown name raises ActivityException on both read and write.
 */
using System;

namespace ProcessMapping.Activities
{
    [Serializable]
    public class VariableIndexer
    {
        private ITopLevelActivity arrayOwner;

        public VariableIndexer(ITopLevelActivity arrayOwner)
        {
            this.arrayOwner = arrayOwner;
        }

        internal void ApplyVariableChanges(NameValue[] variables)
        {
            // Applies the pairs in order and stops at the first unknown name, leaving the earlier
            // ones written.
            for (int i = 0; i < variables.Length; i++)
            {
                this[variables[i].Name] = variables[i].Value;
            }
        }

        public string this[string name]
        {
            get
            {
                // With duplicate names, the first match wins for both reads and writes.
                for (int i = 0; i < arrayOwner.Variables.Length; i++)
                {
                    if (arrayOwner.Variables[i].Name == name)
                        return arrayOwner.Variables[i].Value;
                }
                throw new ActivityException("Variable " + name + " does not exist");
            }
            set
            {
                for (int i = 0; i < arrayOwner.Variables.Length; i++)
                {
                    if (arrayOwner.Variables[i].Name == name)
                    {
                        // Updates the NameValue object in place, so the owner's array sees the
                        // change without being reassigned.
                        arrayOwner.Variables[i].Value = value;
                        return;
                    }
                }
                throw new ActivityException("Variable " + name + " does not exist");
            }
        }
    }

    class ActivityException : Exception
    {
        public ActivityException(string message)
            :base(message)
        {
        }
    }
}
