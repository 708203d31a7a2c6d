/*
 * Defines the activity log's language, with a shared English instance, and single-member enums
 * naming the log format and package type.
 */
namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The language of an activity log.
    /// </summary>
    public sealed class Language
    {
        public static readonly Language English = new Language("English");

        public Language(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public enum LogFormat
    {
        OBVIRIA
    }

    public enum PackageType
    {
        NONE
    }
}
