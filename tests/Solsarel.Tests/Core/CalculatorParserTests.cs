/*
 * Checks that the calculator parser evaluates mixed fractions and rejects a trailing operator,
 * division by zero and an integer beyond the int range.
 */
using Solsarel.Core.Parsing;

namespace Solsarel.Tests.Core;

public class CalculatorParserTests
{
    [Fact]
    public void EvaluatesMixedFractions()
    {
        Assert.True(new CalculatorParser().TryParseDouble("1 1/2 + 2 1/4", out var value));
        // 1 1/2 + 2 1/4 = 1.5 + 2.25 = 3.75, compared to nine decimal places.
        Assert.Equal(3.75, value, 9);

        // The mixed number is one operand for the operator after it.
        Assert.True(new CalculatorParser().TryParseDouble("2 1/2 * 2", out value));
        Assert.Equal(5, value, 9);
    }

    [Theory]
    [InlineData("1 1/2 +")]
    [InlineData("3/0")]
    public void RejectsMalformedInput(string input)
    {
        Assert.False(new CalculatorParser().TryParseDouble(input, out _));
    }

    [Fact]
    public void RejectsAnIntegerOutsideTheIntRange()
    {
        // 3000000000 is above int.MaxValue, which is 2147483647.
        Assert.False(new CalculatorParser().TryParseInt("3000000000", out _));
    }
}
