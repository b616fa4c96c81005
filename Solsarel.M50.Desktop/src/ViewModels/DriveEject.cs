using System.ComponentModel;

using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// Static helpers to safely eject a USB device. Shared by any VM with an “Eject drive”.
/// </summary>
public static class DriveEject
{
	/// <summary>
	/// Eject a removable drive. Without a given mount path, a single drive is confirmed with the user
	/// and several drives are offered in a drive-picker <see cref="DirectoryDialogVm"/>.
	/// </summary>
	/// <param name="files">File service (queries and ejects the removable drives).</param>
	/// <param name="dialogs">Dialog service (shows the picker and messages).</param>
	/// <param name="pickers">Factory for the drive-picker VM.</param>
	/// <param name="mountPath">Optional mount path of the drive to eject.</param>
	/// <returns>True when the drive was ejected.</returns>
	public static async Task<bool> EjectAsync(
		IFileService files,
		IDialogService dialogs,
		IFactory<DirectoryDialogVm> pickers,
		string? mountPath = null)
	{
		// No preselected destination so pick a mounted device, 
		// confirm if just one device was returned.
		if (mountPath == null)
		{
			// Drives are queried once; with none attached, the method returns false without
			// showing a message.
			DriveInfo[] drives = files.GetRemovableDrives();
			if (drives.Length == 0)
			{
				return false;
			}
			if (drives.Length == 1)
			{
				// One device: no picker, just confirm.
				mountPath = drives[0].RootDirectory.FullName;
				// The true argument matches the other destructive confirmations in these screens;
				// Cancel leaves the drive mounted.
				if (await dialogs.ShowMessage(
						"Eject removable device",
						"Eject " + files.ShownName(mountPath) + "?",
						"Okay", "Cancel", true) == MessageBoxDialogResult.Cancel)
				{
					return false;
				}
			}
			else
			{
				// Multiple devices: offer the user a selection of the removable drives.
				DirectoryDialogVm picker = pickers.Create();
				picker.RemovableDisksOnly = true;	// list the machine's removable drives, not an arbitrary tree
				picker.Title = "Select drive to eject";
				await dialogs.ShowDialogAsync(picker);
				string? pickedMountPath = picker.SelectedPath;	// null on cancel
				if (picker.Result == MessageBoxDialogResult.Cancel || pickedMountPath == null)
				{
					return false;
				}
				// Maps a picked folder to the root of the drive that contains it, e.g. a folder
				// inside a drive resolves to that drive's root. If no listed drive contains it,
				// the picked path is used as it stands.
				mountPath = drives
					.Select(d => d.RootDirectory.FullName)
					.FirstOrDefault(root => FileNames.IsSameOrInside(pickedMountPath, root))
					??	pickedMountPath;
			}
		}

		// Eject the device; report failures to the user.
		string drive = files.ShownName(mountPath);
		// Only IO, access and Win32 errors are caught and shown; any other exception goes up to
		// the calling command.
		try
		{
			await files.EjectRemovableDriveAsync(mountPath);
		}
		catch (Exception ex)
			when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
		{
			await dialogs.ShowMessage("Eject failed", files.Problem(ex), "Okay", "Cancel");
			return false;
		}

		await dialogs.ShowMessage("Drive ejected", drive + " can be removed", "Okay", "Cancel");
		// True only after the eject call returned without throwing.
		return true;
	}
}
