using System;
using System.ComponentModel;

namespace Solsarel.Core.Menus
{
    /// <summary>
    /// An entry of a menu: a menu, a group, a content entry or a command. Title and tooltips are
    /// translation keys.
    /// </summary>
    public interface IMenuEntry : INotifyPropertyChanged
    {
        string Title { get; }
        string IconKey { get; }
        double TitleMinWidth { get; }
        string Tooltip { get; }
        string TooltipDetails { get; }
        bool Enabled { get; }
    }

    /// <summary>
    /// A menu entry that acts when chosen; EnabledObs reports each change of Enabled.
    /// </summary>
    public interface IMenuCommand : IMenuEntry
    {
        IObservable<bool> EnabledObs { get; }

        void Execute();
    }

    public interface IMenuCheckableCommand : IMenuCommand
    {
        bool Checked { get; }
    }

    /// <summary>
    /// Where a contributed entry goes: a toolbar group of the root menu, or a group inside a
    /// top-level menu.
    /// </summary>
    public enum MenuPlacement
    {
        Menu,
        Toolbar
    }
}
