/*
 * Static helpers that turn objects into XML strings, JSON strings or binary bytes and back, plus
 * two readers for loosely shaped JSON. The binary pair uses BinaryFormatter over a MemoryStream
 * and maps null input to null or default(T). GetJTokenValue walks a dotted property path and falls
 * back to a default on any failure; JTokenToDateTime turns date text into UTC or null.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json.Linq;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Utilities
{
    public class Serializer
    {
        /// <summary>
        /// This XmlSerializer dont serialize string encoding
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string XmlSerialize<T>(T t) where T : new()
        {
            // Writing through a StringWriter into a StringBuilder keeps the whole document in
            // memory and returns it as text rather than bytes.
            StringBuilder builder = new StringBuilder();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            using (StringWriter writer = new StringWriter(builder))
            {
                xmlSerializer.Serialize(writer, t);
            }

            return builder.ToString();
        }

        public static T XmlDeserialize<T>(string data) where T : new()
        {
            // Null or empty input returns a freshly constructed T, not null, which is why T needs
            // a parameterless constructor.
            T t = new T();
            if (string.IsNullOrEmpty(data))
                return t;
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(data))
            {
               t = (T)xmlSerializer.Deserialize(reader);
            }
            return t;
        }

        /// <summary>
        /// This JsonSerializer dont serialize string encoding
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string JsonSerialize<T>(T t) where T : new()
        {
            return JsonConvert.SerializeObject(t);
        }

        /// <summary>
        /// This JsonDeserialize dont deserialize string encoding
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        public static T JsonDeserialize<T>(string data) where T : new()
        {
            // There is no empty-input guard here, unlike XmlDeserialize; JSON members that are
            // absent keep the values T's constructor gives them.
            return  JsonConvert.DeserializeObject<T>(data);
        }

        public static byte[] Serialize(object o)
        {
            if (o == null)
            {
                // Null maps to null, matching Deserialize, which returns default(T) for null.
                return null;
            }
            // BinaryFormatter needs every type in the object graph marked [Serializable], or
            // Serialize throws.
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                binaryFormatter.Serialize(ms, o);
                return ms.ToArray();
            }
        }

       
        /// <summary>
        /// This function Deserialize byte to Generic
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static T Deserialize<T>(byte[] stream)
        {
            if (stream == null)
            {
                return default(T);
            }
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream(stream))
            {
                // The cast throws InvalidCastException if the bytes hold a different type.
                return (T)binaryFormatter.Deserialize(ms);
            }
        }


        /// <summary>
        /// This method use to parse jobject and pull the neccessary value into a proper format.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="propName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string GetJTokenValue(JToken item, string propName, string defaultValue = null)
        {
            // A null token or an empty path returns defaultValue at once.
            if (item == null || string.IsNullOrEmpty(propName)) return defaultValue;
            try
            {
                // "a.b" splits to ["a","b"]: temp = item["a"], then the loop takes temp["b"], so
                // {"a":{"b":5}} yields "5". A missing middle segment leaves temp null, the next
                // index throws, and the catch returns defaultValue.
                string[] prop = propName.Split('.');
                JToken temp = item[prop[0]];
                if (prop.Length <= 1)
                    return (temp != null ? temp.ToString() : null).Nvl(defaultValue);
                for (int i = 1; i < prop.Length; i++)
                {
                    temp = temp[prop[i]];
                }
                // The token's text, or null when the path ends at nothing, goes through Nvl with
                // defaultValue.
                return (temp != null ? temp.ToString() : null).Nvl(defaultValue);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static DateTime? JTokenToDateTime(string dateString)
        {
            if (string.IsNullOrEmpty(dateString)) return null;
            try
            {
                // Parsing uses the current culture; text with an offset or "Z" is converted to
                // UTC, while text without one is read as local time and shifted.
                return DateTime.Parse(dateString).ToUniversalTime();
            }
            catch (Exception)
            {

                // Unparseable text yields null instead of an exception.
                return null;
            }
        }
    }
}
