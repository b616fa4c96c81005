/*
 * Runs the file dialog view model inside the headless shell against a real temporary folder and
 * checks what it lists and what it returns. The folder is filled first and the dialog's view is
 * registered with the app's view locator. The shell then shows the dialog, and once pending UI
 * jobs have run the test reads the files grid and the directory tree. It then selects a row and
 * presses Okay, and the task that showed the dialog must complete with the picked path.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.Tests.Gui;

public class FileDialogTests
{
    [AvaloniaFact]
    public void File_dialog_lists_the_folders_files_of_the_filtered_kind_and_returns_the_picked_one()
    {
        // A fresh folder is made for each run, and the finally block removes it together with
        // everything written into it.
        var folder = Directory.CreateTempSubdirectory("solsarel-files-").FullName;
        try
        {
            // b.csv is written before a.csv, so the a, b order asserted below comes from the
            // dialog's listing and not from creation order; notes.txt is left out by the .csv
            // filter, and sub shows up only as a child directory.
            File.WriteAllText(Path.Combine(folder, "b.csv"), "b");
            File.WriteAllText(Path.Combine(folder, "a.csv"), "a");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "n");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // Single() expects exactly one ViewLocator among the app's data templates, which is
            // the one GuiTestApp adds in Initialize.
            Avalonia.Application.Current!.DataTemplates.OfType<ViewLocator>().Single()
                .RegisterViewFactory(typeof(FileDialogVm), () => new FileDialogView());
            var (vm, window) = ShellTests.OpenShell(new Solsarel.Core.ViewModelBase());
            var dialog = new FileDialogVm(new LinuxFileService(NullLogger<LinuxFileService>.Instance),
                new AvaloniaMainWindowDialogService(new ShellTests.Factory<MessageBoxDialogVm>(() => new MessageBoxDialogVm())))
            {
                Title = "Import CSV",
                ExtensionFilters = [".csv"],
                LocalProgramsRootDirectoryPath = folder
            };

            var shown = vm.ShowDialog(dialog);
            Dispatcher.UIThread.RunJobs();

            Assert.Single(window.GetVisualDescendants().OfType<FileDialogView>());
            Assert.Equal(["a.csv", "b.csv"], dialog.FileFilterVm.FilesGridSource.Items.Select(f => f.Name));
            Assert.Equal(["sub"], dialog.FileFilterVm.DirectoryFilterVm.SelectedDirectory!.Children.Select(d => d.Name));

            // Selecting the first row copies its name into the name entry, and Okay then combines
            // that name with the folder into SelectedPath.
            dialog.FileFilterVm.FilesGridSource.RowSelection!.SelectedIndex = 0;
            Assert.Equal("a.csv", dialog.NameVm.Value);
            dialog.OkaySelectedCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(shown.IsCompleted);
            Assert.Equal(MessageBoxDialogResult.Okay, dialog.Result);
            Assert.Equal(Path.Combine(folder, "a.csv"), dialog.SelectedPath);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
