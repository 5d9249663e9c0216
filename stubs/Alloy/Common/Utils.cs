// Stand-in for the engine library's Alloy.Common.Utils (XML reading helpers), written for this project
// from the callers in src/.
using System.Globalization;
using System.Xml.Linq;

namespace Alloy.Common;

public static class Utils
{
    public static bool HasElement(this XElement xml, string name) => xml.Element(name) != null;

    public static bool GetElement(XElement xml, string name, out XElement element)
    {
        element = xml.Element(name);
        return element != null;
    }

    // Value of the child element, or the default when it is missing or empty.
    public static T GetValue<T>(this XElement xml, string name, T defaultValue = default)
    {
        var element = xml.Element(name);
        return element == null || string.IsNullOrEmpty(element.Value) ? defaultValue : Convert<T>(element.Value);
    }

    public static T GetAttribute<T>(XElement xml, string name, T defaultValue = default)
    {
        var attribute = xml.Attribute(name);
        return attribute == null || string.IsNullOrEmpty(attribute.Value) ? defaultValue : Convert<T>(attribute.Value);
    }

    // Integers may be written in hex ("0x1F").
    private static T Convert<T>(string value)
    {
        value = value.Trim();
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type == typeof(string))
            return (T)(object)value;
        if (type == typeof(bool))
            return (T)(object)(value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        if (type.IsEnum)
            return (T)Enum.Parse(type, value, true);
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            (type == typeof(int) || type == typeof(uint) || type == typeof(ushort) || type == typeof(short) ||
             type == typeof(byte) || type == typeof(long) || type == typeof(ulong)))
        {
            var number = ulong.Parse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return (T)System.Convert.ChangeType(unchecked((long)number), type, CultureInfo.InvariantCulture);
        }
        return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
