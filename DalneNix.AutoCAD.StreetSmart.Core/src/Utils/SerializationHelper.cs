using System.IO;
using System.Xml.Serialization;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Reads and writes settings objects as XML files with XmlSerializer.
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// Writes the object to the file. With overwrite false an existing file is left as it is.
        /// </summary>
        public static void SerializeToXmlFile<T>(T obj, string path, bool overwrite)
        {
            if (!overwrite && File.Exists(path))
            {
                return;
            }

            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Reads an object of type T from the XML file at the path. Throws when the file is
        /// missing or does not hold a T.
        /// </summary>
        public static T LoadFromFile<T>(this string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
