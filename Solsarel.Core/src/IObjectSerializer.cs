/*
 * Turns objects into strings and back, choosing the target type either at runtime or through the
 * generic parameter.
 */
using System;

namespace Solsarel.Core
{
    public interface IObjectSerializer
    {
        string SerializeObject(object obj);
        object Deserialize(string serialized, Type t);
        T Deserialize<T>(string serialized);
    }
}
