/*
 * Extension methods that read values out of a Newtonsoft JObject and write properties and arrays
 * through a JsonWriter. The readers fall back to a default value or an empty list when the
 * property is absent. The writers either hand each value to a given JsonSerializer or write it as
 * a plain JSON value. A "$type" property carries the full type name of the written object, and
 * ReadTypeProperty reads it back as a string, empty when missing.
 */
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solsarel.Core.Gui;
using System.Collections.Generic;

namespace Solsarel.Core
{
	public static class JsonHelpers
	{
        public static string ReadTypeProperty(this JObject jo)
        {
            return jo.ReadProperty<string>("$type", string.Empty);
        }

		public static T ReadProperty<T>(this JObject jo, string propname, T defaultval)
		{
			JToken jtoken;
			if (jo.TryGetValue(propname, out jtoken))
            {
                // Arrays and objects have to be converted with ToObject; Value<T> only converts
                // plain values.
                if (jtoken is JContainer)
                {
                    return jtoken.ToObject<T>();
                }
                return jtoken.Value<T>();
			}
			else
			{
				return defaultval;
			}
		}

		public static List<T> ReadList<T>(this JObject jo, string propname)
		{
            var list = new List<T>();
			JToken jtoken;
			if (jo.TryGetValue(propname, out jtoken))
            {
                // The property is read as an array, and an item that fails to convert to T is
                // dropped without notice, so the list can be shorter than the array.
                var jarray = jtoken as JArray;
                for (int i = 0; i < jarray.Count; i++)
                {
                    try
                    {
                        var item = jarray[i].ToObject<T>();
                        list.Add(item);
                    }
                    catch
                    {
                    }
                }
			}
            
            return list;
		}

		public static void WriteArray<T>(this JsonWriter writer, string propname, IEnumerable<T> list, JsonSerializer serializer = null)
		{
            // A null list writes nothing, not even the property name.
            if (list == null)
			{
				return;
			}

			writer.WritePropertyName(propname);
			writer.WriteStartArray();
            foreach (var item in list)
			{
                if (serializer != null)
                {
                    serializer.Serialize(writer, item);
                }
                else
                {
				    writer.WriteValue(item);
                }
			}                  
            writer.WriteEndArray();
		}

        public static void WriteTypeProperty<T>(this JsonWriter writer, T value)
        {
            // The runtime type is used, so a derived object writes its own full name rather than
            // the name of T.
            writer.WriteProperty("$type", value.GetType().FullName);
        }

        public static void WriteProperty<T>(this JsonWriter writer, string propname, T value, JsonSerializer serializer = null)
		{
			writer.WritePropertyName(propname);
            if (serializer != null)
            {
                serializer.Serialize(writer, value);
            }
            else
            {
                writer.WriteValue(value);
            }
		}

        public static void WriteProperty<T>(this JsonWriter writer, string propname, TitledProperty<T> value, JsonSerializer serializer = null)
        {
            // Only the wrapped Value is written, so the title is not part of the JSON.
            writer.WriteProperty<T>(propname, value.Value, serializer);
        }
	}
}
