namespace Solsarel.Core.DependencyInjection;

/// <summary>
/// Finds the types of the program's own assemblies that derive from or implement a type.
/// </summary>
public interface ITypeFinder
{
    /// <summary>
    /// Types assignable to T. With onlyConcreteClasses, abstract classes and interfaces are left
    /// out.
    /// </summary>
    IEnumerable<Type> Find<T>(bool onlyConcreteClasses = true);

    /// <summary>
    /// Types assignable to the given type. An open generic such as IViewFor&lt;&gt; matches every
    /// type that implements or derives from any closed form of it.
    /// </summary>
    IEnumerable<Type> Find(Type assignableTo, bool onlyConcreteClasses = true);
}
