using System;

namespace Solsarel.Core.Factory
{
    /// <summary>
    /// Creates a T from an argument that selects the implementation.
    /// </summary>
    public interface IFactory<out T, in TArg>
    {
        T Create(TArg arg);
        Type GetRegisteredReturnType(Type type);
    }

    /// <summary>
    /// Factory argument that names the type a GenericTypeDiscoveryFactory looks up.
    /// </summary>
    public interface IGenericFactoryTypeArgs
    {
        Type GetFactoryType();
    }
}
