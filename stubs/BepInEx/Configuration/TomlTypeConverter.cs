// Stand-in for BepInEx: TomlTypeConverter, setting values to and from their text in the .cfg file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // The stub converts only this fixed set of types, and any other type makes both
            // conversions throw. BepInEx decides through its registry of converters, which
            // AddConverter can extend and which also covers Unity's Color, Vector and Quaternion
            // types.
            return type == typeof(string) || type == typeof(bool) || type == typeof(decimal) || type == typeof(KeyboardShortcut)
                || type.IsEnum || (type.IsPrimitive && type != typeof(char) && type != typeof(IntPtr) && type != typeof(UIntPtr));
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            switch (value)
            {
                case null: return "";
                case string text: return Escape(text);
                case bool flag: return flag ? "true" : "false";
                case KeyboardShortcut shortcut: return shortcut.Serialize();
                case Enum: return value.ToString();
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert " + value.GetType() + " as " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType);
            value ??= "";
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    string plain = next switch { 'n' => "\n", 'r' => "\r", 't' => "\t", '\\' => "\\", _ => null };
                    if (plain != null)
                    {
                        result.Append(plain);
                        i++;
                        continue;
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
