/*
 * Maps enum values to and from short text codes attached with EnumDescriptionAttribute.
 * GetDescription returns the code, or the member name when no code is attached. GetEnum accepts
 * either a member name or a code and returns default(T) when neither matches.
 */
using System;
using System.Reflection;

namespace ProcessMapping.Activities
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumDescriptionAttribute : Attribute
    {
        string text;

        public EnumDescriptionAttribute(string text)
        {
            this.text = text;
        }

        public string Text
        {
            get { return text; }
        }
    }

    public sealed class EnumDescription
    {
        private EnumDescription()
        {
        }

        public static string GetDescription(Enum e)
        {
            string description = e.ToString();
            Type type = e.GetType();
            // A value with no single named member, such as an undefined number whose ToString is
            // "5", finds no member, so that ToString text is returned.
            MemberInfo[] memInfo = type.GetMember(e.ToString());
            if (null != memInfo && memInfo.Length == 1)
            {
                Object[] attributes = memInfo[0].GetCustomAttributes(typeof(EnumDescriptionAttribute), false);
                if (attributes.Length == 1)
                {
                    description = ((EnumDescriptionAttribute)attributes[0]).Text;
                }
            }
            return description;
        }

        public static T GetEnum<T>(string description)
        {
            Type type = typeof(T);
            FieldInfo[] fields = type.GetFields();
            foreach (FieldInfo f in fields)
            {
                if (f.Name == description)
                    return (T)Enum.Parse(type, f.Name);
                object[] attribs = f.GetCustomAttributes(typeof(EnumDescriptionAttribute), false);
                if (attribs.Length == 1)
                {
                    if (((EnumDescriptionAttribute)attribs[0]).Text == description)
                    {
                        return (T)Enum.Parse(type, f.Name);
                    }
                }
            }
            return default(T);
        }
    }
}
