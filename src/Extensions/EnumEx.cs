/*
 * Converts enum values to and from the text of their DescriptionAttribute, using the member name
 * when no description is present. GetDescription and _CastToEnumDescription go from a value (an
 * enum instance or an int) to text. GetValueFromDescription goes back from text to a value by
 * scanning the type's public fields.
 */
using System;
using System.ComponentModel;
using System.Reflection;


namespace WelraRix.Eftpos.PayXCloudLink.Extensions
{
    public static class EnumEx
    {
        public static string GetDescription(this Enum en)
        {
            Type type = en.GetType();

            MemberInfo[] memInfo = type.GetMember(en.ToString());

            // An empty result occurs when the value is not a single named member, such as an
            // undefined cast like 99 or a combined flags value. In that case ToString's text, such
            // as "99", is returned.
            if (memInfo != null && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute),
                                                                false);

                if (attrs != null && attrs.Length > 0)
                    return ((DescriptionAttribute)attrs[0]).Description;
            }

            return en.ToString();
        }

        public static T GetValueFromDescription<T>(string description, T notFoundValue)
        {
            var type = typeof(T);

            foreach (var field in type.GetFields())
            {
                // A field that has a description matches only on that description, never on its
                // name. Matching is exact and case-sensitive, and the first matching field wins.
                DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));

                if (attribute != null)
                {
                    if (attribute.Description == description)
                        return (T)field.GetValue(null);
                }
                else
                {
                    if (field.Name == description)
                        return (T)field.GetValue(null);
                }
            }

            // Reached when no field matches, including when description is null.
            return notFoundValue;
        }

        public static string _CastToEnumDescription<T>(this int enumValue)
        {
            // Undefined numbers skip the attribute lookup and come back as digits, so 99 gives
            // "99".
            if (Enum.IsDefined(typeof(T), enumValue))
            {
                var enumVal = (T)Enum.ToObject(typeof(T), enumValue);
                DescriptionAttribute[] attributes = (DescriptionAttribute[])enumVal.GetType().GetField(enumVal.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return attributes[0].Description;
                }
                return enumVal.ToString();
            }
            return enumValue.ToString();
        }

    }
}
