// Stand-in for BepInEx.Configuration.TomlTypeConverter: settings to and from the text of a .cfg file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Decimal and types registered through AddConverter are refused here, though BepInEx
        /// converts them.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type));
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
