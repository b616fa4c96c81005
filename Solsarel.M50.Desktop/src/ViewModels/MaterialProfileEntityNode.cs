/*
 * Holds a MaterialProfileEntity in the inherited Entity; the getter gives null for other types,
 * and DisplayName shows FullDescription.
 */
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.ViewModels;

public class MaterialProfileEntityNode : CategorizedEntityNode
{
    public MaterialProfileEntity? MaterialProfile
    {
        get => Entity as MaterialProfileEntity;
        set => Entity = value;
    }

    public override string DisplayName => MaterialProfile!.FullDescription;
}
