using System.IO;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels
{
    public static class XmlSerialized
    {
        /// <summary>
        /// Reads an object from the XML that XmlSerializer makes of it.
        /// </summary>
        public static T LoadFromFile<T>(string filePathName)
        {
            using (FileStream stream = File.OpenRead(filePathName))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
