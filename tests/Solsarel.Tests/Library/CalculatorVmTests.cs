/*
 * Checks that the calculator evaluates what reaches it through the virtual keyboard's accept
 * command. Each valid expression adds one history line, and an invalid one leaves a validation
 * message instead. The second test enters its expression by running the commands of the keypad
 * buttons in a shown CalculatorView.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.Views;

namespace Solsarel.Tests.Library;

public class CalculatorVmTests
{
    [Fact]
    public async Task Fractional_expression_is_evaluated_and_a_malformed_one_is_refused()
    {
        var keyboard = new VirtualKeyboardVm();
        var calculator = new CalculatorVm(new CalculatorParser(), keyboard);
        await calculator.OnActivatedAsync();

        keyboard.Entry = "1/2 + 3/8";
        keyboard.AcceptCommand.Execute(null);

        // 1/2 + 3/8 is 0.5 + 0.375 = 0.875, and the history line keeps the expression as it was
        // typed.
        Assert.Equal("1/2 + 3/8 = 0.875", Assert.Single(calculator.History));

        keyboard.Entry = "2 * / 3";
        keyboard.AcceptCommand.Execute(null);

        // A refused expression adds no history line, so the count stays at one.
        Assert.Single(calculator.History);
        Assert.Contains("not a valid expression", keyboard.ValidationMessage);
    }

    [AvaloniaFact]
    public async Task Expression_tapped_on_the_calculator_keypad_is_evaluated()
    {
        var calculator = new CalculatorVm(new CalculatorParser(), new VirtualKeyboardVm());
        var window = new Window { Width = 1280, Height = 800, Content = new CalculatorView { DataContext = calculator } };
        window.Show();
        await calculator.OnActivatedAsync();
        Dispatcher.UIThread.RunJobs();

        // A tap on each key (the visible button with that face, or the OK button) runs its command.
        foreach (var face in new[] { "(", "1", "Space", "1", "/", "2", "+", "3", ")", "*", "2", "-", "1", "OK" })
        {
            // OK has no button whose face matches it, so it is found by the AcceptButton name;
            // every other face is matched against the button content.
            var key = window.GetVisualDescendants().OfType<Button>()
                .First(b => b.IsEffectivelyVisible && (Equals(b.Content, face) || face == "OK" && b.Name == "AcceptButton"));
            key.Command!.Execute(key.CommandParameter);
            Dispatcher.UIThread.RunJobs();
        }

        // (1 1/2 + 3) * 2 - 1 is (1.5 + 3) * 2 - 1 = 9 - 1 = 8, and the Space tap is the only
        // space in the recorded expression.
        Assert.Equal("(1 1/2+3)*2-1 = 8.0", Assert.Single(calculator.History));
    }
}
