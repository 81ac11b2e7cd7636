/*
 * Shows enum values as their Description text wherever a TypeConverter turns them into strings.
 * Only conversion to string is changed. A value whose field has no DescriptionAttribute, or that
 * matches no single field, falls back to EnumConverter's text.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace FenroNor.BelvoVia
{
    /// <summary>
    /// Shows an enum value as the text of its <see cref="DescriptionAttribute"/>, or its name.
    /// </summary>
    public class EnumDescriptionConverter : EnumConverter
    {
        public EnumDescriptionConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                // ToString gives the field name only for a value with a single named field; other
                // values (an undefined number such as 5, or a flags combination) find no field, so
                // GetField returns null.
                var field = EnumType.GetField(value.ToString());
                if (field != null && Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute description)
                    return description.Description;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
