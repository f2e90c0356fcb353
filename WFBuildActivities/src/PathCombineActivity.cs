/*
 * Workflow activity with no execution logic that works as a path calculator: Path1 and Path2 take
 * values or bindings, and Output is recomputed from them on each read.
 */
using System.Workflow.ComponentModel;
using System.ComponentModel;
using System.IO;

namespace WFBuild.Activities
{
    public class PathCombineActivity : Activity
    {
        public static DependencyProperty Path1Property = DependencyProperty.Register("Path1", typeof(string), typeof(PathCombineActivity));        
        public static DependencyProperty Path2Property = DependencyProperty.Register("Path2", typeof(string), typeof(PathCombineActivity));        

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Path1
        {
            get
            {
                return (string)base.GetValue(Path1Property);
            }
            set
            {
                base.SetValue(Path1Property, value);
            }

        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Path2
        {
            get
            {
                return (string)base.GetValue(Path2Property);
            }
            set
            {
                base.SetValue(Path2Property, value);
            }
        }

        /// <summary>
        /// Returns an empty string if either input is null; otherwise Path.Combine applies, so bin
        /// and app.exe give bin\app.exe, while a rooted Path2 replaces Path1 entirely.
        /// </summary>
        public string Output
        {
            get
            {
                if (Path1!=null&&Path2!=null)
                    return Path.Combine(Path1, Path2);
                else
                    return "";
            }
        }
    }
}
