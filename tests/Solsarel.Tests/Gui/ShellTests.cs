/*
 * Drives the single-window shell headlessly: a view model shown in a real Window, a dialog shown
 * over its content, and the virtual keyboard that opens for a focused text box. Controls are found
 * by name in the visual tree and clicked by running their bound command.
 * Dispatcher.UIThread.RunJobs follows each step so that bindings, template changes and awaited
 * continuations settle before the next assertion. The file dialog tests also use OpenShell and
 * Factory.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.Tests.Gui;

public class ShellTests
{
    /// <summary>
    /// Adapts a lambda to IFactory so that each test decides exactly which instance every Create
    /// call returns.
    /// </summary>
    internal sealed class Factory<T>(Func<T> create) : IFactory<T>
    {
        public T Create() => create();
    }

    internal static (SingleWindowApplicationMainWindowVm Vm, Window Window) OpenShell(ViewModelBase content)
    {
        var vm = new SingleWindowApplicationMainWindowVm(content, NullLogger<SingleWindowApplicationMainWindowVm>.Instance);
        // The shell view is the window content, with the view model as its DataContext, and the
        // fixed 1280 by 800 size gives the views a concrete area to lay out in.
        var window = new Window { Width = 1280, Height = 800, Content = new AvaloniaSingleWindowMainWindow { DataContext = vm } };
        window.Show();
        // Showing the window queues template and binding work on the dispatcher, and running those
        // jobs here completes the visual tree before callers search it.
        Dispatcher.UIThread.RunJobs();
        return (vm, window);
    }

    /// <summary>
    /// First throws when no visible control has the name, so a missing or hidden control fails the
    /// test at the lookup, and hidden controls with the same name are skipped.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(c => c.Name == name && c.IsEffectivelyVisible);

    private static void Click(Button button)
    {
        // What a press does: the button's bound command runs with its parameter.
        Assert.True(button.IsEffectivelyEnabled);
        // No pointer events are simulated: the assertion above rejects a disabled button, and the
        // command gets the same parameter a real press would pass.
        button.Command!.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Message_dialog_is_shown_over_the_content_and_returns_the_chosen_button()
    {
        var (vm, window) = OpenShell(new ViewModelBase());
        var service = new AvaloniaMainWindowDialogService(new Factory<MessageBoxDialogVm>(() => new MessageBoxDialogVm()))
        {
            MainWindowVm = vm
        };

        // The returned task stays pending until a dialog button runs, so it is checked only
        // through IsCompleted after the Okay click.
        var shown = service.ShowMessage("Delete", "Delete the file?", "Yes", "No", cancelVisible: true);
        Dispatcher.UIThread.RunJobs();

        Assert.True(vm.DialogIsVisible);
        var dialogView = window.GetVisualDescendants().OfType<MessageBoxDialogView>().Single();
        Assert.True(Find<Button>(dialogView, "CancelButton").IsVisible);
        Click(Find<Button>(dialogView, "OkayButton"));

        Assert.True(shown.IsCompleted);
        Assert.Equal(MessageBoxDialogResult.Okay, shown.Result);
        Assert.False(vm.DialogIsVisible);
        Assert.Empty(window.GetVisualDescendants().OfType<MessageBoxDialogView>());
    }

    [AvaloniaFact]
    public void Keyboard_hands_the_typed_value_back_to_the_entry_and_refuses_an_empty_one()
    {
        VirtualKeyboardCloseType? closed = null;
        string? changed = null;
        var entry = new TitledTextBoxEntryVm
        {
            Title = "Name",
            Value = "old",
            VirtualKeyboardTag = new VirtualKeyboardTag
            {
                KeyboardType = VirtualKeyboardType.Normal,
                Title = "Name",
                KeyboardClosed = type => closed = type,
                ValidateCallback = text => new ValidationResult
                {
                    IsValid = text.Length > 0,
                    ValidationMessage = text.Length > 0 ? null : "A name is needed"
                }
            },
            ChangedCallback = value => changed = value
        };
        var (vm, window) = OpenShell(entry);

        Find<TextBox>(window, "TextBox").Focus();
        Dispatcher.UIThread.RunJobs();
        var keyboard = window.GetVisualDescendants().OfType<VirtualKeyboardWithoutPass>().Single();
        Assert.True(keyboard.IsVisible);
        // Focusing the text box opens the keyboard and seeds its entry with the entry's current
        // value.
        Assert.Equal("old", vm.VirtualKeyboardVm.Entry);

        // Keys are matched by the text on their face, and First throws if no visible key has that
        // text.
        Button Key(string content) => keyboard.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && Equals(b.Content, content));

        // Clear empties the keyboard entry, so Accept hands the validator an empty string; the
        // validator reports it invalid, and the keyboard stays open without writing back or
        // calling KeyboardClosed.
        Click(Key("Clear"));
        Click(Find<Button>(keyboard, "AcceptButton"));
        Assert.True(keyboard.IsVisible);
        Assert.Equal("A name is needed", vm.VirtualKeyboardVm.ValidationMessage);
        Assert.Equal("old", entry.Value);
        Assert.Null(closed);

        Click(Key("N"));
        Click(Key("E"));
        Click(Key("W"));
        // With a non-empty entry the validator passes, so Accept closes the keyboard, writes the
        // value into the entry, calls ChangedCallback and reports AcceptChangeAndClose.
        Click(Find<Button>(keyboard, "AcceptButton"));

        Assert.False(keyboard.IsVisible);
        Assert.Equal("new", entry.Value);
        Assert.Equal("new", changed);
        Assert.Equal(VirtualKeyboardCloseType.AcceptChangeAndClose, closed);
    }
}
