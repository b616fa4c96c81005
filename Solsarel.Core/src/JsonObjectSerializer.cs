/*
 * Wraps JsonConvert so that every serialize and deserialize call uses the single settings object
 * given at construction; passing null settings throws.
 */
using System;
using Newtonsoft.Json;

namespace Solsarel.Core
{
    /// <summary>
    /// Serializes and deserializes with the given settings.
    /// </summary>
    public class JsonObjectSerializer : IObjectSerializer
    {
        private readonly JsonSerializerSettings settings_;

        public JsonObjectSerializer(JsonSerializerSettings settings)
        {
            settings_ = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public T Deserialize<T>(string serialized)
        {
            // The generic and the Type-based overloads differ only in how the target type is
            // supplied, and both use the same settings.
            return JsonConvert.DeserializeObject<T>(serialized, settings_);
        }

        public object Deserialize(string serialized, Type t)
        {
            return JsonConvert.DeserializeObject(serialized, t, settings_);
        }

        public string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings_);
        }
    }
}
