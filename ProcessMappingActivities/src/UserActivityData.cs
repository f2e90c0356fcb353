/*
 * Read-only, serializable pairing of a UserActivityAction with an untyped payload. Both are fixed
 * by the constructor, and the payload may be any object, including null.
 */
using System;

namespace ProcessMapping.Activities
{
    [Serializable]
    public class UserActivityData
    {
        private UserActivityAction action;
        private object data;

        public UserActivityData(UserActivityAction action, object data)
        {
            this.action = action;
            this.data = data;
        }

        public UserActivityAction Action
        {
            get
            {
                return this.action;
            }
        }

        public object Data
        {
            get
            {
                return this.data;
            }
        }
    }
}
