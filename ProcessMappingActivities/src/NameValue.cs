/*
 * Serializable name/value pair used for workflow variables, so binary serialization of the objects
 * holding it can include it.
 */
using System;

namespace ProcessMapping.Activities
{
    [Serializable]
    public class NameValue
    {
        private string name;
        private string value;

        /// <summary>
        /// Leaves both fields null until the properties are set.
        /// </summary>
        public NameValue()
        { }

        public NameValue(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                name = value;
            }
        }
        public string Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }

        /// <summary>
        /// Omits the separator when Value is null or empty: ("Amount","10") gives "Amount: 10",
        /// while ("Amount","") gives "Amount".
        /// </summary>
        public override string  ToString()
        {
            if(string.IsNullOrEmpty(this.value))
                return this.name;
            else
                return this.name + ": " + this.value;
        }
    }
}
