/*
 * Serializes a NameValueCollection to a flat JSON object and reads one back with Json.NET.
 * WriteJson emits one property per key. ReadJson walks tokens until the first end of object, so
 * the reader must be at the collection's token when it is called.
 */
using System;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace Zenlatro.Common.Converters
{
    public class NameValueCollectionConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A value that is not a NameValueCollection writes nothing at all, not even a JSON
            // null.
            var nameValues = value as NameValueCollection;
            if (nameValues == null) return;

            writer.WriteStartObject();

            foreach (var key in nameValues.AllKeys)
            {
                writer.WritePropertyName(key);
                // Get joins multiple values stored under one key with commas, so {"a": ["1","2"]}
                // is written as "a": "1,2".
                writer.WriteValue(nameValues.Get(key));
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null collection instead of an empty one.
            if (reader.TokenType == JsonToken.Null) return null;
            var nameValues = new NameValueCollection();
            var name = "";
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    // A start-object token discards anything collected so far and begins a fresh
                    // collection.
                    case JsonToken.StartObject:
                        nameValues = new NameValueCollection();
                        break;
                    case JsonToken.EndObject:
                        return nameValues;
                    case JsonToken.PropertyName:
                        name = reader.Value.ToString();
                        break;
                    // Only string tokens are stored, under the last property name seen; numbers,
                    // booleans and nested arrays are skipped. Add keeps duplicate names, so two
                    // "a" properties give one key with both values.
                    case JsonToken.String:
                        nameValues.Add(name, reader.Value.ToString());
                        break;
                }
            }
            return nameValues;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(NameValueCollection);
        }
    }
}
