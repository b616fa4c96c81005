using System;
using System.Globalization;

namespace Solsarel.Core.Translation
{
    /// <summary>
    /// Simple translator which does not translate keys.
    /// </summary>
    public class NoTranslationTranslator : ITranslationProvider
    {
        private const string DECIMAL_SEPARATOR = ".";

        /// <summary>
        /// Gets the format provider used by the translator.
        /// </summary>
        public IFormatProvider FormatProvider { get; }

        /// <summary>
        /// Constructs an instance of the class.
        /// </summary>
        /// <param name="info">The culture info.</param>
        public NoTranslationTranslator(CultureInfo info)
        {
            // The culture is only exposed as FormatProvider. It does not affect
            // GetDecimalSeparator.
            FormatProvider = info ?? throw new ArgumentNullException(nameof(info));
        }

        /// <summary>
        /// Gets the decimal separator.
        /// </summary>
        public string GetDecimalSeparator()
        {
            return DECIMAL_SEPARATOR;
        }

        /// <summary>
        /// Translates a key into a localized string.
        /// </summary>
        /// <param name="key">The key.</param>
        public string Translate(string key)
        {
            return key;
        }
    }
}
