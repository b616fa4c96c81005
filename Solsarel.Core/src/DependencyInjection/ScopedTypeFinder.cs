using System.Reflection;

namespace Solsarel.Core.DependencyInjection;

/// <summary>
/// Scans only the program's own assemblies, those whose name starts with the prefix ("Solsarel"
/// by default): the ones already loaded and the ones beside the program that are not loaded yet.
/// </summary>
public class ScopedTypeFinder : ITypeFinder
{
    private readonly string _assemblyPrefix;
    private List<Assembly>? _assemblies;

    public ScopedTypeFinder(string assemblyPrefix = "Solsarel")
    {
        _assemblyPrefix = assemblyPrefix;
    }

    public IEnumerable<Type> Find<T>(bool onlyConcreteClasses = true) => Find(typeof(T), onlyConcreteClasses);

    public IEnumerable<Type> Find(Type assignableTo, bool onlyConcreteClasses = true)
    {
        foreach (var assembly in GetAssemblies())
        {
            foreach (var type in GetTypes(assembly))
            {
                if (type == assignableTo || (onlyConcreteClasses && (!type.IsClass || type.IsAbstract)))
                    continue;
                // An open generic type cannot be created, so only closed or plain types count.
                if (type.ContainsGenericParameters && onlyConcreteClasses)
                    continue;
                if (IsAssignableTo(type, assignableTo))
                    yield return type;
            }
        }
    }

    private static bool IsAssignableTo(Type type, Type target)
    {
        if (!target.IsGenericTypeDefinition)
            return target.IsAssignableFrom(type);

        if (type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == target))
            return true;
        for (var t = type; t != null; t = t.BaseType)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == target)
                return true;
        }

        return false;
    }

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types whose dependencies are missing are skipped; the others still count.
            return ex.Types.Where(t => t != null)!;
        }
    }

    private List<Assembly> GetAssemblies()
    {
        if (_assemblies != null)
            return _assemblies;

        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && InScope(a.GetName()))
            .ToDictionary(a => a.GetName().Name!, a => a);

        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, _assemblyPrefix + "*.dll"))
        {
            try
            {
                var name = AssemblyName.GetAssemblyName(file);
                if (InScope(name) && !assemblies.ContainsKey(name.Name!))
                    assemblies[name.Name!] = Assembly.Load(name);
            }
            catch (BadImageFormatException)
            {
            }
        }

        return _assemblies = assemblies.Values.ToList();
    }

    private bool InScope(AssemblyName name) =>
        name.Name != null && name.Name.StartsWith(_assemblyPrefix, StringComparison.Ordinal);
}
