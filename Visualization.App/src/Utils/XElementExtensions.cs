/*
 * Reads typed values from an XElement's direct child elements or its attributes. Each public
 * getter asks one of two private lookups for the raw text, then trims and parses it. Numbers are
 * parsed with invariant culture. A missing child or attribute, or a null element, yields false
 * with the type's default value. A blank name throws instead.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Visualization.App.Utils;

internal static class XElementExtensions
{
    internal static bool TryGetBool(this XElement element, string elementName, out bool value)
    {
        if (!element.TryGetElementValueString(elementName, out string valueString))
        {
            value = false;
            return false;
        }
        valueString = valueString.Trim();

        // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or "yes" returns
        // false and leaves value false.
        return bool.TryParse(valueString, out value);
    }

    internal static bool TryGetInt(this XElement element, string elementName, out int value)
    {
        if (!element.TryGetElementValueString(elementName, out string valueString))
        {
            value = 0;
            return false;
        }
        valueString = valueString.Trim();

        // The Integer style allows surrounding whitespace and a leading sign but no separators, so
        // " -12 " gives -12 while "1,000" fails.
        return int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryGetLong(this XElement element, string elementName, out long value)
    {
        if (!element.TryGetElementValueString(elementName, out string valueString))
        {
            value = 0L;
            return false;
        }
        valueString = valueString.Trim();

        // Text outside the long range, such as 9223372036854775808, makes TryParse return false
        // with value 0.
        return long.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryGetDouble(this XElement element, string elementName, out double value)
    {
        if (!element.TryGetElementValueString(elementName, out string valueString))
        {
            value = 0d;
            return false;
        }
        valueString = valueString.Trim();

        // The Float style allows a decimal point and an exponent but no thousands separator, so
        // "1.5e3" gives 1500 on every machine while "1,5" fails.
        return double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryGetString(this XElement element, string elementName, out string value)
    {
        // Unlike the typed getters, the text comes back untrimmed, and an empty element yields ""
        // with true.
        return element.TryGetElementValueString(elementName, out value);
    }






    internal static bool TryGetBoolAttr(this XElement element, string attrName, out bool value)
    {
        if (!element.TryGetAttributeString(attrName, out string valueString))
        {
            value = false;
            return false;
        }
        valueString = valueString.Trim();

        return bool.TryParse(valueString, out value);
    }

    internal static bool TryGetIntAttr(this XElement element, string attrName, out int value)
    {
        if (!element.TryGetAttributeString(attrName, out string valueString))
        {
            value = 0;
            return false;
        }
        valueString = valueString.Trim();

        // Overflowing text such as "3000000000" returns false with value 0 rather than wrapping
        // around.
        return int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryGetLongAttr(this XElement element, string attrName, out long value)
    {
        if (!element.TryGetAttributeString(attrName, out string valueString))
        {
            value = 0L;
            return false;
        }
        valueString = valueString.Trim();

        return long.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryGetDoubleAttr(this XElement element, string attrName, out double value)
    {
        if (!element.TryGetAttributeString(attrName, out string valueString))
        {
            value = 0d;
            return false;
        }
        valueString = valueString.Trim();

        return double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryGetStringAttr(this XElement element, string attrName, out string value)
    {
        // The attribute text is returned exactly as stored, without trimming.
        return element.TryGetAttributeString(attrName, out value);
    }






    private static bool TryGetElementValueString(this XElement element, string elementName, out string? valueString)
    {
        // A blank name throws ArgumentException rather than reporting a missing value, so callers
        // must always supply a real name.
        if (string.IsNullOrWhiteSpace(elementName))
            throw new ArgumentException("Empty element name provided!");
        // A null element counts as missing data, so a call on a null element returns false instead
        // of throwing.
        if (element is null)
        {
            valueString = null;
            return false;
        }

        // Only the first direct child with this name is used, and deeper descendants are not
        // searched.
        XElement? valueElement = element.Element(elementName);
        if (valueElement is null)
        {
            valueString = null;
            return false;
        }

        // Value joins all descendant text, so nested markup inside the child is flattened into one
        // string.
        valueString = valueElement.Value;
        return true;
    }

    private static bool TryGetAttributeString(this XElement element, string attributeName, out string? attributeValueString)
    {
        if (string.IsNullOrWhiteSpace(attributeName))
            throw new ArgumentException("Empty attribute name provided!");
        if (element is null)
        {
            attributeValueString = null;
            return false;
        }

        XAttribute? attribute = element.Attribute(attributeName);
        if (attribute is null)
        {
            attributeValueString = null;
            return false;
        }

        attributeValueString = attribute.Value;
        return true;
    }
}
