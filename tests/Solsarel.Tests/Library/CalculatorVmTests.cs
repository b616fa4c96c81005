using Solsarel.Core.Parsing;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.ViewModels;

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

        Assert.Equal("1/2 + 3/8 = 0.875", Assert.Single(calculator.History));

        keyboard.Entry = "2 * / 3";
        keyboard.AcceptCommand.Execute(null);

        Assert.Single(calculator.History);
        Assert.Contains("not a valid expression", keyboard.ValidationMessage);
    }
}
