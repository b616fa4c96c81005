namespace Solsarel.Core.Parsing
{
    /// <summary>
    /// Binary operators of CalculatorParser. Fraction is the space inside a mixed number such as
    /// "2 3/4", and RightBracket ends a group.
    /// </summary>
    public enum CalculatorOperator
    {
        Unknown,
        Plus,
        Minus,
        Multiply,
        Divide,
        Modulo,
        Power,
        Fraction,
        RightBracket
    }

    /// <summary>
    /// The named functions of CalculatorParser, such as SIN or ROUND.
    /// </summary>
    public enum CalculatorUnaryOperator
    {
        Unknown,
        Abs,
        Sin,
        Cos,
        Tan,
        ASin,
        ACos,
        ATan,
        Sqrt,
        Exp,
        Ln,
        Round,
        Fix,
        Fup
    }
}
