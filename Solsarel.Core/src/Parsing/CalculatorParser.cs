using System;
using System.Globalization;
using Solsarel.Core.Extensions;

namespace Solsarel.Core.Parsing
{
    /// <summary>
    /// Evaluates arithmetic typed into numeric fields: + - * / ** MOD, brackets, mixed fractions
    /// written with a space ("2 3/4") and named functions in capitals. Trig functions take and
    /// return degrees. Every parse method returns false on bad input instead of throwing.
    /// </summary>
    public class CalculatorParser : IStringValueParser
    {
        private const string BugFunctionCallMessage = "Bug: Function should not have been called";
        private const int MaxNestDepth = 10;

        /// <summary>
        /// Set only by some failure paths, so after a false return it may hold no message or one
        /// from an earlier call.
        /// </summary>
        private string _errorString;

        private bool CheckAndSetErrorString(bool badValue, string msgOnError)
        {
            if (badValue)
                _errorString = msgOnError;
            return badValue;
        }

        /// <summary>
        /// Evaluates one bracketed group with an operator-precedence stack. Operands and operators
        /// are kept in parallel arrays, where operators[k] sits between operands[k] and
        /// operands[k+1]. The stack only grows while each operator binds tighter than the one
        /// before, so its depth is capped by the number of precedence levels rather than by the
        /// expression length. Nested brackets recurse through ParseRealValue instead of using the
        /// stack.
        /// </summary>
        private bool ParseRealExpression(string line, ref int index, out double value)
        {

            value = double.NaN;

            // MaxNestDepth bounds how many pending operators one group can hold. Precedence rises
            // from 2 to 6, so at most five entries are pending at once.
            double[] operands = new double[MaxNestDepth];

            CalculatorOperator[] operators = new CalculatorOperator[MaxNestDepth];

            // index should be pointing at '('
            if (CheckAndSetErrorString(line[index] != '(', BugFunctionCallMessage))
                return false;

            // skip the bracket
            index++;

            // get the first operand
            bool isSuccess = ParseRealValue(line, ref index, out operands[0]);
            if (!isSuccess)
                return isSuccess;

            // Get the first operator
            isSuccess = ParseOperation(line, ref index, out operators[0]);
            if (!isSuccess)
                return isSuccess;

            // this is so we can access arrays easier
            int i = 1;

            // if operand is ")" then just exit
            while (operators[0] != CalculatorOperator.RightBracket)
            {
                // get next operand, overwrite if need be, not worried
                isSuccess = ParseRealValue(line, ref index, out operands[i]);
                if (!isSuccess)
                    return isSuccess;

                // get next operator, overwrite if need be, not worried
                isSuccess = ParseOperation(line, ref index, out operators[i]);
                if (!isSuccess)
                    return isSuccess;

                // check if previous operand is lower than next operator,
                // if so this is just build up phase, continue with loop
                if (OperatorPrecedence(operators[i]) > OperatorPrecedence(operators[i - 1]))
                {
                    // Defers the lower operator. For "2+3*4)", the + waits while 3*4 is pushed.
                    i++;
                    continue;
                }

                // if not, need to evaluate what we have instead, moving backwards
                // while the previous operator binds at least as tightly or is a fraction
                while (true)
                {
                    // Do the operation (it's always binary to this stage)
                    isSuccess = EvaluateBinary(
                        operands[i - 1], operators[i - 1], operands[i], out double result);
                    if (!isSuccess)
                        return isSuccess;

                    // and put the result back to the end
                    operands[i - 1] = result;
                    // The operator that caused the reduction moves down one slot, so the loop
                    // keeps comparing it with what is still pending. Once the right bracket
                    // (precedence 1) is read, everything collapses into operands[0].
                    operators[i - 1] = operators[i];

                    // If bigger than previous operator can move backwards another step, otherwise we are done
                    // If i=1 we are already at start, so skip this check
                    if (i > 1 && (OperatorPrecedence(operators[i - 1]) <= OperatorPrecedence(operators[i - 2])
                                  || operators[i - 2] == CalculatorOperator.Fraction))
                        i--;
                    else
                        break;
                }
            }

            // If we have got this far, have got last operand followed by bracket, so do final evaluation
            value = operands[0];

            return true;
        }

        /// <summary>
        /// Evaluates as a double and then accepts the result only if it lies within 0.0001 of a
        /// whole number. For example, 2.99995 becomes 3 and 2.5 fails. This absorbs rounding error
        /// from results such as "7/3*3".
        /// </summary>
        private bool ParseRealIntegerValue(string line, ref int index, out int value)
        {
            value = 0;

            bool isSuccess = ParseRealValue(line, ref index, out var doubleValue);
            if (!isSuccess)
                return isSuccess;

            // must be an integer result
            if (doubleValue < int.MinValue || doubleValue > int.MaxValue)
                return false;
            value = (int)Math.Floor(doubleValue);
            
            // restore fractional portion (ie remainder above the whole number)
            var remainder = doubleValue - value;
            
            // Fuzzy equals to value
            if (remainder > 0.9999)
            {
                value = (int)Math.Ceiling(doubleValue);
            }
            // Larger than tolerance to non-whole number, bad
            else if (remainder > 0.0001)
            {
                return false;
            }
            
            return isSuccess;
        }


        /// <summary>
        /// Stops only at a non-space character. TryParse* always wraps the input in brackets, so
        /// the closing ')' ends every scan.
        /// </summary>
        private static void DiscardWhiteSpace(string input, ref int index)
        {
            while (input[index] == ' ')
                index++;
        }

        /// <summary>
        /// Reads one operand: a bracketed group, a signed operand, a named function or a literal
        /// number. NaN and infinite results are rejected here, so no operator ever receives them.
        /// </summary>
        private bool ParseRealValue(string line, ref int index, out double value)
        {
            value = double.NaN;

            DiscardWhiteSpace(line, ref index);

            bool isArgumentValid;
            char c = line[index];
            char c2 = '\0';
            if (line.Length > index + 1)
                c2 = line[index + 1];
            // A '+' or '-' directly before a digit or '.' is left for ParseDouble as part of the
            // literal. Before anything else, such as a bracket, a function or a second sign, it is
            // a prefix applied to the operand that follows.
            if (c == '(')
                isArgumentValid = ParseRealExpression(line, ref index, out value);
            else if (c == '+' && c2 != '\0' && !char.IsDigit(c2) && c2 != '.')
            {
                index++;
                isArgumentValid = ParseRealValue(line, ref index, out value);
            }
            else if (c == '-' && c2 != '\0' && !char.IsDigit(c2) && c2 != '.')
            {
                index++;
                isArgumentValid = ParseRealValue(line, ref index, out value);
                value *= -1.0;
            }
            else if (c >= 'A' && c <= 'Z')
                isArgumentValid = ParseUnary(line, ref index, out value);
            else
                isArgumentValid = ParseDouble(line, ref index, out value);

            if (!isArgumentValid)
                return isArgumentValid;

            // invalid arguments generate appropriate value
            if (double.IsNaN(value))
                return false;
            if (double.IsPositiveInfinity(value) || double.IsNegativeInfinity(value))
                return false;

            return isArgumentValid;
        }

        private bool ParseUnary(string line, ref int index, out double value)
        {
            value = double.NaN;

            bool isSuccess = ParseUnaryOperation(line, ref index, out var op);
            if (!isSuccess)
                return isSuccess;

            // Functions must be followed directly by '(', with no space, for example "SIN(30)".
            if (CheckAndSetErrorString(line.Length <= index || line[index] != '(',
                "Left bracket missing after unary operation name"))
                return false;

            isSuccess = ParseRealExpression(line, ref index, out value);
            if (!isSuccess)
                return isSuccess;

            // ATAN needs a second bracketed argument after a slash, "ATAN(y)/(x)". It is evaluated
            // with Atan2, so the quadrant comes from the two signs.
            if (op == CalculatorUnaryOperator.ATan)
            {
                // ATAN is optional so do extra bit and check
                // for slash and second argument
                isSuccess = ParseAtan(line, ref index, value, out value);
            }

            else
                isSuccess = EvaluateUnary(value, op, out value);

            return isSuccess;
        }

        /// <summary>
        /// Expects index to sit right after the first argument's ')'. The result is in degrees, for
        /// example ATAN(1)/(-1) gives 135.
        /// </summary>
        private bool ParseAtan(string line, ref int index, double arg1, out double value)
        {
            value = double.NaN;

            // Check next characters
            if (CheckAndSetErrorString(line[index] != '/', "Missing slash after first ATAN argument"))
                return false;
            index++;
            if (CheckAndSetErrorString(line[index] != '(', "ATAN Missing left bracket after slash"))
                return false;

            bool isSuccess = ParseRealExpression(line, ref index, out double arg2);
            if (!isSuccess)
                return isSuccess;

            value = Math.Atan2(arg1, arg2);
            // output will always be in radians so make it degrees as API is all degrees
            value = value * 180.0 / Math.PI;

            return true;
        }

        /// <summary>
        /// Recognises function names by their first letter and advances index past the name. The
        /// names are matched in capitals only.
        /// </summary>
        private bool ParseUnaryOperation(string line, ref int index, out CalculatorUnaryOperator op)
        {
            op = CalculatorUnaryOperator.Unknown;

            char operatorChar = line[index++];
            switch (operatorChar)
            {
                case 'A':

                    // We have an A - must be ABS, ASIN, ACOS or ATAN
                    if (line.Length > index + 1)
                    {
                        // have at least two characters left

                        if (line[index] == 'B' && line[index + 1] == 'S')
                        {
                            op = CalculatorUnaryOperator.Abs;
                            index += 2;
                            return true;
                        }

                        // have at least three characters left                       
                        if (line.Length > index + 2)
                        {
                            if (string.Compare(line, index, "COS", 0, 3) == 0)
                            {
                                op = CalculatorUnaryOperator.ACos;
                                index += 3;
                                return true;
                            }

                            if (string.Compare(line, index, "SIN", 0, 3) == 0)
                            {
                                op = CalculatorUnaryOperator.ASin;
                                index += 3;
                                return true;
                            }

                            if (string.Compare(line, index, "TAN", 0, 3) == 0)
                            {
                                op = CalculatorUnaryOperator.ATan;
                                index += 3;
                                return true;
                            }
                        }
                    }
                    return false;

                case 'C':
                    // we have a C - could be COS

                    if (CheckAndSetErrorString(line.Length <= index + 1
                                               || line[index] != 'O' || line[index + 1] != 'S',
                        "Unknown word starting with C"))
                        return false;

                    op = CalculatorUnaryOperator.Cos;
                    index += 2;
                    break;

                case 'E':
                    // we have an E - could be EXP
                    if (line.Length > index + 1 && line[index] == 'X' && line[index + 1] == 'P')
                    {
                        op = CalculatorUnaryOperator.Exp;
                        index += 2;
                    }
                    else
                        return false;
                    break;

                case 'F':

                    // we have an F - could be FIX or FUP
                    if (line.Length > index + 1)
                    {
                        if (line.Length > index + 1 && line[index] == 'I' && line[index + 1] == 'X')
                        {
                            op = CalculatorUnaryOperator.Fix;
                            index += 2;
                            return true;
                        }

                        if (line.Length > index + 1 && line[index] == 'U' && line[index + 1] == 'P')
                        {
                            op = CalculatorUnaryOperator.Fup;
                            index += 2;
                            return true;
                        }
                    }

                    return false;

                case 'L':
                    // we have an L - must be LN
                    if (CheckAndSetErrorString(line.Length <= index || line[index] != 'N',
                        "Unknown word starting with L"))
                        return false;

                    op = CalculatorUnaryOperator.Ln;
                    index += 1;
                    break;

                case 'R':
                    // we have an R - must be ROUND
                    if (CheckAndSetErrorString(line.Length <= index + 3
                                               || string.Compare(line, index, "OUND", 0, 4) != 0,
                        "Unknown word starting with R"))
                        return false;

                    op = CalculatorUnaryOperator.Round;
                    index += 4;
                    break;

                case 'S':

                    // we have an S - could be SIN or SQRT
                    if (line.Length > index + 1 && line[index] == 'I' && line[index + 1] == 'N')
                    {
                        op = CalculatorUnaryOperator.Sin;
                        index += 2;
                    }
                    else if (line.Length > index + 2 && string.Compare(line, index, "QRT", 0, 3) == 0)
                    {
                        op = CalculatorUnaryOperator.Sqrt;
                        index += 3;
                    }
                    else
                        return false;
                    break;

                case 'T':
                    // we have a T - must be TAN
                    if (CheckAndSetErrorString(line.Length <= index + 1
                                               || line[index] != 'A' || line[index + 1] != 'N',
                        "Unknown word starting with T"))
                        return false;

                    op = CalculatorUnaryOperator.Tan;
                    index += 2;
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the operator that follows an operand. A space followed by a digit is the
        /// mixed-fraction separator, while other spaces are skipped. This means "2 3/4" is read as
        /// 2 Fraction 3 / 4.
        /// </summary>
        private bool ParseOperation(string line, ref int index, out CalculatorOperator op)
        {
            op = CalculatorOperator.Unknown;

            char operatorChar;

            // skip any whitespace, and trailing fraction
            do
            {
                if (CheckAndSetErrorString(line.Length <= index, "Unclosed Expression"))
                    return false;

                operatorChar = line[index++];
            }
            while (operatorChar == ' ' && (index >= line.Length || !char.IsDigit(line[index])));

            switch (operatorChar)
            {
                case '+':
                    op = CalculatorOperator.Plus;
                    break;
                case '-':
                    op = CalculatorOperator.Minus;
                    break;
                case '/':
                    op = CalculatorOperator.Divide;
                    break;
                case '*':

                    // Can be "*" or "**"

                    if (line.Length > index && line[index] == '*')
                    {
                        op = CalculatorOperator.Power;
                        index++;
                    }
                    else
                        op = CalculatorOperator.Multiply;

                    break;
                case ')':

                    // The following characters are for 
                    // internal use at this stage only
                    // ie when converting from string
                    // to tokens
                    op = CalculatorOperator.RightBracket;
                    break;

                case 'M':
                    // can be "MOD"
                    if (CheckAndSetErrorString(line.Length <= index + 1 && line[index] != 'O'
                                               || line[index + 1] != 'D', "Unknown operation starting with M"))
                        return false;

                    op = CalculatorOperator.Modulo;
                    index += 2;
                    break;

                case ' ':

                    // fraction is a special case that is 
                    // represented by a space between characters
                    op = CalculatorOperator.Fraction;
                    // Fraction has the lowest precedence below the bracket, so "3/4" is evaluated
                    // before it is joined to the whole part.
                    break;

                default:

                    return false;
            }

            return true;
        }

        private static bool EvaluateBinary(double left, CalculatorOperator op, double right, out double result)
        {
            result = double.NaN;

            switch (op)
            {
                case CalculatorOperator.Divide:
                    if (right.FuzzyEquals(0.0))
                        return false;
                    result = left / right;
                    break;

                case CalculatorOperator.Modulo:
                    if (right.FuzzyEquals(0.0))
                        return false;
                    // C# % keeps the sign of the left operand, so negative results are shifted
                    // into [0, |right|). For example, -7 MOD 3 gives 2.
                    result = left % right;
                    if (result < 0.0)
                        result += Math.Abs(right);
                    break;

                case CalculatorOperator.Power:
                    // a negative number raised to a fractional power is invalid
                    if (left < 0.0 && !Math.Floor(right).FuzzyEquals(right))
                        return false;
                    result = Math.Pow(left, right);
                    break;

                case CalculatorOperator.Multiply:
                    result = left * right;
                    break;

                case CalculatorOperator.Minus:
                    result = left - right;
                    break;

                case CalculatorOperator.Plus:
                    result = left + right;
                    break;

                case CalculatorOperator.Fraction:
                    // add the right operator to the left taking its sign from the left operator.
                    // eg [-] 2 3/4 = -(|2|+|3/4|) = -2.75, [+] 2 3/4 = +(|2|+|3/4|) = 2.75
                    var sign = Math.Sign(left);
                    // Math.Sign(0) is 0, so with a zero whole part ("0 3/4") the fraction is
                    // dropped and the result is 0. A whole part of -2 gives -2.75.
                    result = left + (right * sign);
                    break;

                default:
                    return false;
            }

            // Everything was ok
            return true;
        }

        private static bool EvaluateUnary(double operand, CalculatorUnaryOperator op, out double result)
        {
            result = double.NaN;

            switch (op)
            {
                case CalculatorUnaryOperator.Abs:
                    result = (operand < 0.0) ? -operand : operand;
                    break;

                case CalculatorUnaryOperator.ACos:
                    if (operand < -1.0 || operand > 1.0)
                        return false;
                    result = Math.Acos(operand);
                    // Inverse trig results are converted to degrees to match the degree inputs of
                    // SIN, COS and TAN.
                    result = result * 180.0 / Math.PI;
                    break;

                case CalculatorUnaryOperator.ASin:
                    if (operand < -1.0 || operand > 1.0)
                        return false;
                    result = Math.Asin(operand);
                    result = result * 180.0 / Math.PI;
                    break;

                case CalculatorUnaryOperator.Cos:
                    result = Math.Cos(operand * Math.PI / 180.0);
                    break;

                case CalculatorUnaryOperator.Exp:
                    result = Math.Exp(operand);
                    break;

                case CalculatorUnaryOperator.Fix:
                    result = Math.Floor(operand);
                    break;

                case CalculatorUnaryOperator.Fup:
                    result = Math.Ceiling(operand);
                    break;

                case CalculatorUnaryOperator.Ln:
                    if (operand <= 0.0)
                        return false;
                    result = Math.Log(operand);
                    break;

                case CalculatorUnaryOperator.Round:
                    result = Math.Round(operand);
                    break;

                case CalculatorUnaryOperator.Sin:
                    result = Math.Sin(operand * Math.PI / 180.0);
                    break;

                case CalculatorUnaryOperator.Sqrt:
                    if (operand < 0.0)
                        return false;
                    result = Math.Sqrt(operand);
                    break;

                case CalculatorUnaryOperator.Tan:
                    result = Math.Tan(operand * Math.PI / 180.0);
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Larger values bind tighter. RightBracket is the lowest real operator, which forces every
        /// pending operation to reduce before a group closes. Unknown maps to 0.
        /// </summary>
        private static int OperatorPrecedence(CalculatorOperator op)
        {
            switch (op)
            {
                case CalculatorOperator.RightBracket:
                    return 1;

                case CalculatorOperator.Fraction:
                    return 2;

                case CalculatorOperator.Plus:
                case CalculatorOperator.Minus:
                    return 4;

                case CalculatorOperator.Divide:
                case CalculatorOperator.Multiply:
                case CalculatorOperator.Modulo:
                    return 5;

                case CalculatorOperator.Power:
                    return 6;

                default:
                    return 0;
            }
        }

        private static bool ParseUnsignedInt(string line, ref int index, char[] buffer, out uint value)
        {
            int countOfDigits = 0;
            while (index < line.Length)
            {
                var digit = line[index];
                if (!char.IsDigit(digit))
                    break;

                buffer[countOfDigits++] = digit;
                index++;
            }

            if (uint.TryParse(
                    new string(buffer, 0, countOfDigits),
                    out value
                ))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies a run of digits and dots and parses it with the invariant culture, so '.' is
        /// always the decimal separator. A second dot, as in "1.2.3", makes TryParse fail. A
        /// leading sign is accepted only as the first character.
        /// </summary>
        private static bool ParseDouble(string line, ref int index, out double value)
        {
            int nCountOfDigits = 0;

            var firstDigit = line[index++];
            char[] buffer = new char[line.Length];

            // must start with '.', '+', '-' or a digit
            if (firstDigit != '.' && firstDigit != '+' && firstDigit != '-' && !char.IsDigit(firstDigit))
            {
                value = 0;
                return false;
            }

            buffer[nCountOfDigits++] = firstDigit;

            while (index < line.Length)
            {
                var digit = line[index];
                if (!char.IsDigit(digit) && digit != '.')
                    break;

                buffer[nCountOfDigits++] = digit;
                index++;
            }

            return double.TryParse(new string(buffer, 0, nCountOfDigits), NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
        }

        private static string ReplaceMultiplySign(string input)
        {
            return input.Replace("x", "*", StringComparison.InvariantCultureIgnoreCase)
                .Replace("E*P(", "EXP(", StringComparison.Ordinal)
                .Replace("FI*(", "FIX(", StringComparison.Ordinal);
        }

        /// <summary>
        /// The input is wrapped in brackets so that the whole string is parsed as one group ending
        /// at ')'. Any letter x (either case) outside the names EXP and FIX is treated as a multiply sign, for example "2x3"
        /// gives 6. Null or whitespace-only input returns false.
        /// </summary>
        public bool TryParseDouble(string input, out double result)
        {
            result = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Used in parsing
            var index = 0;

            // Need a starting bracket
            input = $"({ReplaceMultiplySign(input).Trim()})";

            // Parse any valid expression, single value counts
            return ParseRealValue(input, ref index, out result);
        }
        
        public bool TryParseInt(string input, out int result)
        {
            result = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Used in parsing
            var index = 0;
            
            // Need a starting bracket
            input = $"({ReplaceMultiplySign(input).Trim()})";

            // Parse any valid expression, single value counts
            return ParseRealIntegerValue(input, ref index, out result);
        }
    }
}
