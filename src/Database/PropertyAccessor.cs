/*
 * Reads property values from a PnPRow by name, with an option to replace nulls through
 * DatabaseUtils.ConvertNullToObjectPropertyValue. PropertyAccessor reads the row directly and
 * answers PnPGuid from the row GUID. SpecialPropertyAccessor returns one fixed value for one
 * property name and reads the row for all others.
 */
using System;
using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Database
{
    public class PropertyAccessor : IPropertyAccessor
    {
        readonly PnPRow _row;

        public PropertyAccessor(PnPRow row)
        {
            _row = row;
        }

        public bool NullConvert { get; set; }

        public object this[string propertyName]
        {
            get
            {
                // PnPGuid comes from RowGuid rather than from a row column, and it skips null
                // conversion.
                if (propertyName == TableColumns.PnPGuid)
                {
                    return _row.RowGuid.ToString();
                }

                var val = _row[propertyName];
                if (NullConvert)
                {
                    val = DatabaseUtils.ConvertNullToObjectPropertyValue(val, _row, propertyName, out _);
                }

                return val;
            }
        }
    }

    public class SpecialPropertyAccessor : IPropertyAccessor
    {
        readonly PnPRow _row;
        readonly string _propertyName;
        readonly object _value;

        public SpecialPropertyAccessor(PnPRow row, string propertyName, object value)
        {
            _row = row;
            _propertyName = propertyName;
            _value = value;
        }

        public bool NullConvert { get; set; }

        public object this[string propertyName]
        {
            get
            {
                object val;
                // The fixed value applies only on an exact, case-sensitive name match.
                if (_propertyName == propertyName)
                {
                    val = _value;
                }
                else
                {
                    // If reading the row throws, the value becomes an empty string, and the null
                    // conversion below then runs under the overridden property's name instead.
                    try
                    {
                        val = _row[propertyName];
                    }
                    catch (Exception)
                    {
                        propertyName = _propertyName;
                        val = string.Empty;
                    }
                    
                }
                
                if (NullConvert)
                {
                    val = DatabaseUtils.ConvertNullToObjectPropertyValue(val, _row, propertyName, out _);
                }

                return val;
            }
        }
    }
}
