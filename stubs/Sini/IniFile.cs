// Stand-in for the Sini INI package (not served by any registry here): only the members that
// SmartEmgLib calls, writing and reading one `key = value` line per public read/write property.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sini
{
    public class IniFile
    {
        readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Every public property with a getter and a setter, except those marked with an attribute
        /// named IniIgnore.
        /// </summary>
        static IEnumerable<PropertyInfo> IniProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Where(p => !p.GetCustomAttributes(true).Any(a => a.GetType().Name == "IniIgnoreAttribute"));
        }

        public static IniFile ToIni(object obj)
        {
            var ini = new IniFile();
            foreach (var p in IniProperties(obj.GetType()))
            {
                var value = Convert.ToString(p.GetValue(obj), CultureInfo.InvariantCulture) ?? "";
                ini._entries.Add(new KeyValuePair<string, string>(p.Name, value));
            }
            return ini;
        }

        public void Write(string path)
        {
            File.WriteAllLines(path, _entries.Select(e => $"{e.Key} = {e.Value}"));
        }

        /// <summary>
        /// Throws FormatException on a line that is not `key = value` or names no property of T,
        /// and on a value that doesn't convert to the property's type.
        /// </summary>
        public static T ToObject<T>(string path) where T : new()
        {
            var properties = IniProperties(typeof(T)).ToDictionary(p => p.Name);
            var obj = new T();
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                    continue;
                int eq = line.IndexOf('=');
                PropertyInfo p;
                if (eq < 0 || !properties.TryGetValue(line.Substring(0, eq).Trim(), out p))
                    throw new FormatException($"{path}: no property for line '{line}'");
                var converter = TypeDescriptor.GetConverter(p.PropertyType);
                p.SetValue(obj, converter.ConvertFromString(null, CultureInfo.InvariantCulture, line.Substring(eq + 1).Trim()));
            }
            return obj;
        }
    }
}
