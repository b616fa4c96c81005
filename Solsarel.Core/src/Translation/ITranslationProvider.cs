using System;

namespace Solsarel.Core.Translation
{
    /// <summary>
    /// Turns text keys into the user's language and supplies the number format that goes with it.
    /// </summary>
    public interface ITranslationProvider
    {
        IFormatProvider FormatProvider { get; }

        string GetDecimalSeparator();

        string Translate(string key);
    }
}
