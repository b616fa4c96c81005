/*
 * Wraps a Material in the inherited Entity slot and labels the node with its Name.
 */
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.ViewModels;

public class MaterialNode : CategorizedEntityNode
{
    public Material? Material
    {
        get => Entity as Material;
        set => Entity = value;
    }

    public override string DisplayName => Material!.Name;
}
