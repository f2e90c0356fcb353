// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel.Design): the
// designer base that a design-time host initializes with an activity and asks to filter its
// properties. Written from this repository's callers.
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace System.Workflow.ComponentModel.Design
{
    public class ActivityDesigner : IDesigner, IDesignerFilter
    {
        private Activity activity;

        public Activity Activity
        {
            get { return activity; }
        }

        public IComponent Component
        {
            get { return activity; }
        }

        public DesignerVerbCollection Verbs
        {
            get { return new DesignerVerbCollection(); }
        }

        public void Initialize(IComponent component)
        {
            activity = (Activity)component;
        }

        public void DoDefaultAction()
        {
        }

        public void Dispose()
        {
        }

        protected virtual void PreFilterProperties(IDictionary properties)
        {
        }

        /// <summary>
        /// Called by the host when a member of the designed activity has changed.
        /// </summary>
        protected virtual void OnActivityChanged(ActivityChangedEventArgs e)
        {
        }

        void IDesignerFilter.PreFilterProperties(IDictionary properties)
        {
            PreFilterProperties(properties);
        }

        void IDesignerFilter.PreFilterAttributes(IDictionary attributes) { }
        void IDesignerFilter.PreFilterEvents(IDictionary events) { }
        void IDesignerFilter.PostFilterAttributes(IDictionary attributes) { }
        void IDesignerFilter.PostFilterProperties(IDictionary properties) { }
        void IDesignerFilter.PostFilterEvents(IDictionary events) { }
    }

    public class ActivityChangedEventArgs : EventArgs
    {
        private Activity activity;
        private MemberDescriptor member;

        public ActivityChangedEventArgs(Activity activity, MemberDescriptor member)
        {
            this.activity = activity;
            this.member = member;
        }

        public Activity Activity
        {
            get { return activity; }
        }

        public MemberDescriptor Member
        {
            get { return member; }
        }
    }

    /// <summary>
    /// Converts the values of bindable properties in the property grid.
    /// </summary>
    public class ActivityBindTypeConverter : TypeConverter
    {
    }
}
