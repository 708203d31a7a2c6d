using System.Collections.Generic;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The extended parameters a client may give with a request, by name with their text values.
    /// </summary>
    public static class ExtendedParameters
    {
        private static readonly HashSet<string> _FlagNames = new HashSet<string> { "HONOR_USER_ACTIVITY", "AUTO_RESUME", "IS_SCHEDULED_ACTION", "FORCEUPDATE" };
        private static readonly HashSet<string> _TextNames = new HashSet<string> { "SCHEDULED_ACTION_TYPE" };

        /// <summary>
        /// Returns the parameter's value (a bool for a flag, else the text), or null when it is
        /// missing, unknown, or a flag that is not true or false.
        /// </summary>
        public static object GetValidExtendedParameter(string name, Dictionary<string, string> extendedParameters)
        {
            if (extendedParameters == null || !extendedParameters.TryGetValue(name, out string value))
            {
                return null;
            }

            if (_FlagNames.Contains(name))
            {
                return bool.TryParse(value, out bool flag) ? flag : null;
            }
            return _TextNames.Contains(name) ? value : null;
        }

        public static T GetValidExtendedParameter<T>(string name, Dictionary<string, string> extendedParameters)
        {
            return GetValidExtendedParameter(name, extendedParameters) is T value ? value : default;
        }
    }
}
