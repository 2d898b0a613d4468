/*
 * Thin extension wrappers: JSON text to and from objects through Json.NET with its default
 * settings, and XML output to a file through XmlSerializer.
 */
using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;

namespace PrilaRen.Drivers.Helpers
{
    public static class Extensions
    {
        public static string Serialize(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T Deserialize<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Writes the object as an XML file.
        /// </summary>
        public static void Write(this object obj, string path)
        {
            // File.Create replaces any existing file. The serializer is built for the runtime
            // type, so a derived object is written with its own members.
            using (var stream = File.Create(path))
            {
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            }
        }
    }
}
