/*
 * Maps a key type to a concrete type and builds instances through an abstract CreateInternal hook.
 * The key is taken from the argument's GetFactoryType, not from the argument's own type. The map
 * is filled by hand with Register, or by scanning an assembly for classes whose direct base type
 * is a closed form of a given open generic type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Solsarel.Core.Factory
{
    public abstract class GenericTypeDiscoveryFactory<T, Targ>
        : IFactory<T, Targ>
        where Targ : IGenericFactoryTypeArgs
    {
        private readonly Dictionary<Type, Type> facTypeMap_ = new Dictionary<Type, Type>();
     
        protected GenericTypeDiscoveryFactory()
        {
        }

        /// <summary>
        /// Throws NotSupportedException when nothing is registered for the key, so every key must
        /// be registered before Create is called.
        /// </summary>
        public virtual T Create(Targ arg)
        {
            if (arg == null)
                throw new ArgumentNullException(nameof(arg));

            var argType = arg.GetFactoryType();
            if (facTypeMap_.TryGetValue(argType, out Type objType))
            {
                return CreateInternal(objType, arg);
            }

            throw new NotSupportedException($"No type registered for {argType}.");
        }

        protected abstract T CreateInternal(Type vmType, Targ arg);

        /// <summary>
        /// Registering the same key twice keeps the newer target type.
        /// </summary>
        public void Register(Type t, Type vmType)
        {
            if (!facTypeMap_.ContainsKey(t))
            {
                facTypeMap_.Add(t, vmType);
            }
            else
            {
                facTypeMap_[t] = vmType;
            }
        }

        /// <summary>
        /// Returns null when the key is not registered.
        /// </summary>
        public Type GetRegisteredReturnType(Type type)
        {
            if (facTypeMap_.TryGetValue(type, out Type objtype))
            {
                return objtype;
            }

            return null;
        }

        public abstract void RegisterGenericTypes(Assembly assembly);

        protected void RegisterGenericTypes(Assembly assembly, Type genericType)
        {
            var vmtypes = GenericTypeDiscoveryFactory<T, Targ>.GetImplementingTypes(assembly, genericType);
            foreach (var iter in vmtypes)
            {
                // The first generic argument of the base becomes the key. For example, class Foo :
                // Bar<Arg> scanned with typeof(Bar<>) registers Arg mapped to Foo.
                var argtype = iter.BaseType.GenericTypeArguments.First();
                Register(argtype, iter);
            }
        }

        private static IEnumerable<Type> GetImplementingTypes(Assembly assembly, Type genericType)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            // Only the direct base type is checked, so a class that inherits from the generic type
            // through an intermediate class is not found.
            return from a in assembly.GetTypes().Select(x => new { x, y = x.BaseType })
                   where !a.x.IsAbstract && !a.x.IsInterface &&
                   a.y != null && a.y.IsGenericType
                 && a.y.GetGenericTypeDefinition() == genericType
                   select a.x;
        }
    }
}
