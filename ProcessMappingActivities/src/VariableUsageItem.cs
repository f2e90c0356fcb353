/*
 * Serializable pairing of a variable name with a VariableUsage value, which UserActivityValidator
 * checks against the workflow's variables.
 */
using System;

namespace ProcessMapping.Activities
{
    [Serializable]
    public class VariableUsageItem
    {
        private string name;
        private VariableUsage usage;

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public VariableUsage Usage
        {
            get
            {
                return this.usage;
            }
            set
            {
                this.usage = value;
            }
        }

        public override string ToString()
        {
            // Formats as the name, a colon and the usage enum's member name; a null name gives ":
            // " followed by the usage.
            return this.name + ": " + this.usage;
        }
    }
}
