// Stand-in for the registry that holds the service's settings: a setting's value is the
// environment variable OBVIRIA_<name>, converted to the setting's type, else its default.
using System;
using System.Globalization;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// One setting, read when it is made. A string[] setting is split on ';'.
    /// </summary>
    public class ConfigValue<T>
    {
        public ConfigValue(string name, T defaultValue)
        {
            string text = Environment.GetEnvironmentVariable("OBVIRIA_" + name);
            if (text == null)
            {
                Value = defaultValue;
            }
            else if (typeof(T) == typeof(string[]))
            {
                Value = (T)(object)text.Split(';');
            }
            else
            {
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        public T Value { get; }

        public static implicit operator T(ConfigValue<T> configValue)
        {
            return configValue.Value;
        }

        public override string ToString()
        {
            return Value is string[] values ? string.Join(";", values) : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
