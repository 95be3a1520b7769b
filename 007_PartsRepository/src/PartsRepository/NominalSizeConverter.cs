/*
 * Converts NominalDiameter to and from string only, using the default diameter map in both
 * directions.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Autodesk.ProcessPower.PartsRepository;

public class NominalSizeConverter : TypeConverter
{
    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
    {
        return destinationType == typeof(string);
    }

    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        return sourceType == typeof(string);
    }

    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        var  strval   = (string)value;


        // Empty or null text gives a null diameter instead of a parse error.
        if (string.IsNullOrEmpty(strval) == true)
            return new NominalDiameter();


        // Text that cannot be parsed throws FormatException from FromDisplayString; a bare number
        // is read as mm.
        return NominalDiameter.FromDisplayString(null, strval);
    }

    public override object ConvertTo(ITypeDescriptorContext? context,
                                     CultureInfo? culture,
                                     object? value,
                                     Type? destinationType)
    {
        if (destinationType == typeof(string) )
        {
            // Shows the default map's display text when the diameter has an entry, and otherwise
            // the raw form, such as 50.8mm.
            return ((NominalDiameter)value!).ToDisplayString(null);
        }
        return base.ConvertTo(context, culture, value, destinationType!)!;
    }
}
