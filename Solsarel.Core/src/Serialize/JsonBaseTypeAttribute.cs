namespace Solsarel.Core.Serialize;

/// <summary>
/// Names a class as one kind of an interface or base type in polymorphic JSON. The
/// discriminator is written to the file, so it must not change once settings are stored.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class JsonBaseTypeAttribute : Attribute
{
    public Type BaseType { get; }
    public string Discriminator { get; }

    public JsonBaseTypeAttribute(Type baseType, string discriminator)
    {
        BaseType = baseType;
        Discriminator = discriminator;
    }
}
