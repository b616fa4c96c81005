/*
 * Turns Material Design icon path data into Avalonia StreamGeometry objects. Each static property
 * parses its icon once, during type initialisation, and returns that same geometry on every later
 * read. FromKind parses afresh on each call, so it also serves icons not listed here.
 */
using Avalonia.Media;
using Material.Icons;

namespace Solsarel.Gui.Avalonia;

/// <summary>
/// Icon geometries shared by the views (PathIcon.Data), taken from the Material Design Icons set.
/// </summary>
public static class CommonIcons
{
    /// <summary>
    /// Static initialisers run in declaration order when the type is first used, so a parse failure
    /// in any of them surfaces as a TypeInitializationException on first use of any member.
    /// </summary>
    public static StreamGeometry ArrowRightBoldIconStreamData { get; } = FromKind(MaterialIconKind.ArrowRightBold);
    public static StreamGeometry CancelIconStreamData { get; } = FromKind(MaterialIconKind.Cancel);
    public static StreamGeometry CheckBoldIconStreamData { get; } = FromKind(MaterialIconKind.CheckBold);
    public static StreamGeometry FileIconStreamData { get; } = FromKind(MaterialIconKind.File);
    public static StreamGeometry FileMoveIconStreamData { get; } = FromKind(MaterialIconKind.FileMove);
    public static StreamGeometry FileMultipleIconStreamData { get; } = FromKind(MaterialIconKind.FileMultiple);
    public static StreamGeometry FilePlusIconStreamData { get; } = FromKind(MaterialIconKind.FilePlus);
    public static StreamGeometry FileRemoveIconStreamData { get; } = FromKind(MaterialIconKind.FileRemove);
    public static StreamGeometry FolderIconStreamData { get; } = FromKind(MaterialIconKind.Folder);
    public static StreamGeometry FolderEditIconStreamData { get; } = FromKind(MaterialIconKind.FolderEdit);
    public static StreamGeometry FolderMoveIconStreamData { get; } = FromKind(MaterialIconKind.FolderMove);
    public static StreamGeometry FolderPlusIconStreamData { get; } = FromKind(MaterialIconKind.FolderPlus);
    public static StreamGeometry FolderRemoveIconStreamData { get; } = FromKind(MaterialIconKind.FolderRemove);
    public static StreamGeometry RefreshIconStreamData { get; } = FromKind(MaterialIconKind.Refresh);
    public static StreamGeometry UsbFlashDriveOutlineIconStreamData { get; } = FromKind(MaterialIconKind.UsbFlashDriveOutline);

    /// <summary>
    /// The geometry of one Material Design icon.
    /// </summary>
    public static StreamGeometry FromKind(MaterialIconKind kind)
    {
        // GetData supplies the icon's path string and Parse builds a new geometry from it, so each
        // call returns a separate instance.
        return StreamGeometry.Parse(MaterialIconDataProvider.GetData(kind));
    }
}
