using System;
using System.ComponentModel;
using System.Reflection;

namespace Solsarel.Core;

/// <summary>
/// Display text of an enum value: its [Description] if it has one, else its name.
/// </summary>
public static class EnumExtensions
{
	public static string GetStringDescription(this Enum value)
	{
		var name = value.ToString();
		var field = value.GetType().GetField(name);
		return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
	}
}
