/*
 * Workflow activity with no execution logic that joins up to three strings for use elsewhere in
 * the workflow. String1 to String3 are dependency properties, and Output is computed on every read
 * rather than stored.
 */
using System.Workflow.ComponentModel;
using System.ComponentModel;

namespace WFBuild.Activities
{
    public class StringConcatenateActivity : Activity
    {
        /// <summary>
        /// Each part is registered as a dependency property on this type, so it can take a binding.
        /// </summary>
        public static DependencyProperty String1Property = DependencyProperty.Register("String1", typeof(string), typeof(StringConcatenateActivity));        
        public static DependencyProperty String2Property = DependencyProperty.Register("String2", typeof(string), typeof(StringConcatenateActivity));        
        public static DependencyProperty String3Property = DependencyProperty.Register("String3", typeof(string), typeof(StringConcatenateActivity));        

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string String1
        {
            get
            {
                return (string)base.GetValue(String1Property);
            }
            set
            {
                base.SetValue(String1Property, value);
            }
        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string String2
        {
            get
            {
                return (string)base.GetValue(String2Property);
            }
            set
            {
                base.SetValue(String2Property, value);
            }
        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string String3
        {
            get
            {
                return (string)base.GetValue(String3Property);
            }
            set
            {
                base.SetValue(String3Property, value);
            }
        }

        /// <summary>
        /// C# concatenation treats null parts as empty, so "v", null and "1.0" give "v1.0", and
        /// three nulls give an empty string.
        /// </summary>
        public string Output
        {
            get
            {
                
                    return String1 + String2 + String3;
                
            }
        }
    }
}
