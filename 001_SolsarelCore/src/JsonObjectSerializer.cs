using System;
using Newtonsoft.Json;

namespace Solsarel.Core
{
    /// <summary>
    /// Serializes with the given settings, but deserializing uses Newtonsoft's default settings.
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
            return JsonConvert.DeserializeObject<T>(serialized);
        }

        public object Deserialize(string serialized, Type t)
        {
            return JsonConvert.DeserializeObject(serialized, t);
        }

        public string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings_);
        }
    }
}
