/*
 * Builds each icon geometry once, when the class first initializes, and hands that same instance
 * to every binding that reads the property. The extern alias makes MaterialIconKind come from the
 * assembly referenced under the alias MaterialIcons. CommonIcons.FromKind turns each kind into a
 * StreamGeometry.
 */
extern alias MaterialIcons;
using Avalonia.Media;
using MaterialIcons::Material.Icons;
using Solsarel.Gui.Avalonia;

namespace Solsarel.M50.Desktop;

/// <summary>
/// Icon geometries of the M50 views (PathIcon.Data), from the Material Design Icons set. The
/// machine's own pictures (Bend, Part, Start, StopOctagonHand) are not in that set and their art
/// is missing, so they are blank.
/// </summary>
public static class Icons
{
    /// <summary>
    /// A kind used here must exist in MaterialIconKind, or this does not compile; the list is kept
    /// in alphabetical order.
    /// </summary>
    public static StreamGeometry AlertIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Alert);
    /// <summary>
    /// The properties are get-only with initializers, so no code can assign another geometry to
    /// them.
    /// </summary>
    public static StreamGeometry ArrowDownBoldIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.ArrowDownBold);
    public static StreamGeometry ArrowLeftRightBoldIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.ArrowLeftRightBold);
    public static StreamGeometry ArrowUpBoldIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.ArrowUpBold);
    /// <summary>
    /// An empty StreamGeometry: binding sites get a non-null value that draws nothing.
    /// </summary>
    public static StreamGeometry BendIconStreamData { get; } = new();
    public static StreamGeometry CircleBoxIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.CircleBox);
    public static StreamGeometry CloseBoxOutlineIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.CloseBoxOutline);
    public static StreamGeometry CloudRefreshIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.CloudRefresh);
    public static StreamGeometry DatabaseExportIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.DatabaseExport);
    public static StreamGeometry DatabaseImportIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.DatabaseImport);
    public static StreamGeometry DeleteIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Delete);
    public static StreamGeometry EjectIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Eject);
    public static StreamGeometry ExitRunIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.ExitRun);
    public static StreamGeometry FlipVerticalIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.FlipVertical);
    public static StreamGeometry FractionOneHalfIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.FractionOneHalf);
    public static StreamGeometry LayersIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Layers);
    public static StreamGeometry LayersEditIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.LayersEdit);
    public static StreamGeometry LayersPlusIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.LayersPlus);
    public static StreamGeometry LayersRemoveIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.LayersRemove);
    public static StreamGeometry MenuIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Menu);
    /// <summary>
    /// Empty as well, unlike the Menu and PlaylistEdit entries around it, which FromKind fills.
    /// </summary>
    public static StreamGeometry PartIconStreamData { get; } = new();
    public static StreamGeometry PlaylistEditIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.PlaylistEdit);
    public static StreamGeometry PowerCycleIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.PowerCycle);
    /// <summary>
    /// Empty; StartIconStreamData and StopIconStreamData sit side by side, yet only Stop draws a
    /// shape.
    /// </summary>
    public static StreamGeometry StartIconStreamData { get; } = new();
    public static StreamGeometry StopIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Stop);
    /// <summary>
    /// The last of the four empty geometries; the plain Stop above is the only stop icon here that
    /// draws.
    /// </summary>
    public static StreamGeometry StopOctagonHandIconStreamData { get; } = new();
    public static StreamGeometry TableRowPlusAfterIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.TableRowPlusAfter);
    public static StreamGeometry TriangleIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Triangle);
    public static StreamGeometry UndoIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.Undo);
    /// <summary>
    /// Thirty geometries in all: twenty-six from FromKind and four empty.
    /// </summary>
    public static StreamGeometry WrenchCogIconStreamData { get; } = CommonIcons.FromKind(MaterialIconKind.WrenchCog);
}
