/*
 * Abstract Avalonia user control that keyboard layouts derive from, exposing a name.
 */
using Avalonia.Controls;

namespace Solsarel.Gui.Avalonia.VirtualKeyboard;

public abstract class KeyboardLayout : UserControl
{
	/// <summary>
	/// Starts empty; only derived classes can set it.
	/// </summary>
	public string LayoutName { get; protected set; }= string.Empty; 
}
