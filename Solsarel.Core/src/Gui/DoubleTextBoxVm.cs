/*
 * Backs a numeric text box. The user edits the DisplayValue string, which is checked on every
 * change for parsing and for the MinValue to MaxValue range, while the committed double Value
 * changes only through TryCommit or SetValue. Text is produced with DisplayFormat, and
 * HasValueChange and the commit checks compare numbers as they would be shown rather than exactly.
 * A commit happens when the accept key is pressed or when focus is lost with dirty text; gaining
 * focus raises SelectAll instead. Each validation result is stored in ValidationMessage and also
 * pushed to listeners through ShowTip.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;

namespace Solsarel.Core.Gui
{
    public class DoubleTextBoxVm : ReactiveObject, IActivatableViewModel, INumericTextBox
    {
        private readonly ITranslationProvider translator_;
        private double value_;
        private string displayValue_;
        private string validationMessage_;
        private bool focused_;
        private bool isReadonly_;


        public double ScaledVariance { get; private set; }
        public int Precision { get; private set; }
        /// <summary>
        /// Empty until SetValueFormat is called, so ToString uses the general format and value
        /// comparisons are exact.
        /// </summary>
        public string DisplayFormat { get; private set; } = "";

        public double Value { get => value_;
            private set 
            {
                // IsDirty and HasValueChange both depend on value_, so they are raised here as
                // well; RaiseAndSetIfChanged only notifies for Value itself.
                this.RaiseAndSetIfChanged(ref value_, value);
                this.RaisePropertyChanged(nameof(IsDirty));
                this.RaisePropertyChanged(nameof(HasValueChange));
            }
        }

        private double minValue_ = double.MinValue;
        public double MinValue { 
            get => minValue_; 
            set 
            {
                this.RaiseAndSetIfChanged(ref minValue_, value);
                // A new bound can make the current text valid or out of range, so the message and
                // commit state are recomputed without touching the committed Value.
                ValidateDisplayValue(DisplayValue);
                RaiseCommitStateChanged();
            }
        }

        public double maxValue_ = double.MaxValue;
        public double MaxValue
        {
            get => maxValue_;
            set 
            {
                this.RaiseAndSetIfChanged(ref maxValue_, value);
                ValidateDisplayValue(DisplayValue);
                RaiseCommitStateChanged();
            }
        }

        public string DisplayValue { 
            get => displayValue_;
            set {
                // Assigning the same text again skips validation and the dependent notifications,
                // for example when a forced redisplay produces unchanged text.
                if (displayValue_ != value)
                {
                    this.RaiseAndSetIfChanged(ref displayValue_, value);
                    ValidateDisplayValue(value);
                    this.RaisePropertyChanged(nameof(IsDirty));
                    RaiseCommitStateChanged();
                }
            }
        }

        public string ValidationMessage
        {
            get => validationMessage_;
            private set
            {
                this.RaiseAndSetIfChanged(ref validationMessage_, value);
                this.RaisePropertyChanged(nameof(HasValidationError));
            }
        }

        public bool HasValidationError => !string.IsNullOrEmpty(ValidationMessage);

        /// <summary>
        /// True whenever the text parses to a finite number inside the range, whether or not it
        /// differs from Value.
        /// </summary>
        public bool CanCommit => TryGetCandidateValue(out _);

        public bool HasValueChange
        {
            get
            {
                // With format "F2", Value 1.004 and text "1.00" both format as "1.00", so no
                // change is reported.
                return TryGetCandidateValue(out double candidate) &&
                       !ValuesEqualAtDisplayPrecision(value_, candidate);
            }
        }

        public event EventHandler SelectAll;
        public event EventHandler<string> ShowTip;

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public DoubleTextBoxVm(ISchedulerProvider schedulerProvider, ITranslationProvider translationProvider)
        {
            if (schedulerProvider == null)
            {
                throw new ArgumentNullException(nameof(schedulerProvider));
            }

            // Private field for properties called by the constructor to 
            // avoid firing changes when the VM is not active.
            translator_ = translationProvider ?? throw new ArgumentNullException(nameof(translationProvider));
            displayValue_ = GetFormattedDisplayValue();
            validationMessage_ = string.Empty;

            // The focus subscription lives only while the view is active and is disposed with it.
            this.WhenActivated((CompositeDisposable disposables) =>
            {
                this.WhenAnyValue(x => x.Focused)
                    .Subscribe(focused =>
                    {
                        if (focused)
                        {
                            // Select the text when focus is gained, to facilitate
                            // overwriting without the need to erase first.
                            SelectAll?.Invoke(this, EventArgs.Empty);

                        }
                        else if (IsDirty)
                        {
                            // Leaving the field commits edited text; invalid text is left in place
                            // with a message rather than reverted.
                            TryCommit();
                        }
                    })
                    .DisposeWith(disposables);
            });

        }

        public void AcceptValueKeyPressed()
        {
            TryCommit();
        }

        public bool TryCommit()
        {
            // Empty, whitespace, unparsable, NaN and infinite text is rejected before the range
            // check, leaving Value unchanged.
            if (!TryParseFinite(DisplayValue, out double candidate))
            {
                SetValidationMessage(GetInvalidNumberString());
                return false;
            }

            if (candidate < MinValue || candidate > MaxValue)
            {
                SetValidationMessage(GetRangeString());
                return false;
            }

            // Value is replaced only when the difference would be visible: with "F1", Value 2.0
            // and text "2.04" leave Value at 2.0, and the forced redisplay below rewrites the text
            // to "2.0".
            if (!ValuesEqualAtDisplayPrecision(value_, candidate))
            {
                Value = candidate;
            }

            // Forced, so the text is normalised to the formatted Value and selected even when it
            // already parsed to the same number.
            UpdateDisplayValue(force: true);
            SetValidationMessage(string.Empty);
            return true;
        }

        private bool TryGetCandidateValue(out double candidate)
        {
            return TryParseFinite(DisplayValue, out candidate) &&
                   candidate >= MinValue &&
                   candidate <= MaxValue;
        }

        private static bool TryParseFinite(string text, out double value)
        {
            // Whitespace-only text becomes null, which double.TryParse rejects; other text is
            // trimmed before parsing.
            string candidate = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            return double.TryParse(candidate, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public void CancelEdit()
        {
            // Discards the edit by rewriting the text from the committed Value and clearing any
            // message.
            UpdateDisplayValue(force: true);
            SetValidationMessage(string.Empty);
        }

        // This is the external API, for setting values programmatically.
        // A supplied value outside the constrained range is clamped; the
        // result of "return true" signals the caller that clamping occurred.
        public bool SetValue(double newvalue)
        {
            // Assumed clamped until the else branch shows the value was in range; with MinValue 0,
            // SetValue(-5) stores 0, shows the range message and returns true.
            bool outOfRange = true;

            if (newvalue < MinValue)
            {
                newvalue = MinValue;
            } else if (newvalue > MaxValue)
            {
                newvalue = MaxValue;
            }
            else
            {
                outOfRange = false;
            }

            Value = newvalue; // This sets the dirty state
            if (!Focused)
            {
                // To avoid disappearing user input in case of key events, which
                // can also trigger here, like with the "aspect ratio lock".
                UpdateDisplayValue(force:true, selectAll: false);            
            }

            SetValidationMessage(outOfRange ? GetRangeString() : string.Empty);
            return outOfRange;
        }

        private void ValidateDisplayValue(string displayValue)
        {
            string candidate = string.IsNullOrWhiteSpace(displayValue) ? null : displayValue.Trim();
            // Partial input such as "", "-", the translator's decimal separator, or "-" followed
            // by it passes silently, so no error appears before a number is complete.
            if (IsIntermediateValue(candidate))
            {
                SetValidationMessage(string.Empty);
                return;
            }

            if (!TryParseFinite(candidate, out double value))
            {
                SetValidationMessage(GetInvalidNumberString());
                return;
            }

            if (value < MinValue || value > MaxValue)
            {
                SetValidationMessage(GetRangeString());
                return;
            }

            SetValidationMessage(string.Empty);
        }

        private bool IsIntermediateValue(string value)
        {
            string decimalSeparator = translator_.GetDecimalSeparator();
            return string.IsNullOrEmpty(value) ||
                   value == decimalSeparator ||
                   value == "-" ||
                   value == "-" + decimalSeparator;
        }

        private string GetInvalidNumberString()
        {
            return translator_.Translate("Enter a valid number");
        }

        private string GetRangeString()
        {
            // Bounds left at double.MinValue or double.MaxValue count as unset, so the message
            // names only the bounds that were set and is empty when neither was.
            if (MinValue > double.MinValue)
            {
                if (MaxValue < double.MaxValue)
                {
                    return string.Format(
                        translator_.Translate("Value must be between {0} and {1}"),
                        MinValue.ToString(DisplayFormat),
                        MaxValue.ToString(DisplayFormat));
                }
                return string.Format(
                    translator_.Translate("Value must be greater than {0}"),
                    MinValue.ToString(DisplayFormat));
            }

            if (MaxValue < double.MaxValue)
            {
                return string.Format(
                    translator_.Translate("Value must be less than {0}"),
                    MaxValue.ToString(DisplayFormat));
            }

            return string.Empty;
        }

        private void SetValidationMessage(string message)
        {
            // Null becomes empty so HasValidationError stays consistent; ShowTip fires on every
            // call, including with an empty message.
            ValidationMessage = message ?? string.Empty;
            ShowTip?.Invoke(this, ValidationMessage);
        }

        private void UpdateDisplayValue(bool force, bool selectAll = true)
        {
            string newValue = GetFormattedDisplayValue();
            // Texts count as equal when both parse and then format identically; text that does not
            // parse always counts as different.
            bool eq = CheckDoubleStringEq(DisplayValue, newValue);

            // Without force, text is rewritten only when it shows a different number, so "1.50"
            // would be kept when the formatted value is "1.5".
            if (force || !eq) 
            { 
                DisplayValue = newValue;
            }

            if (force && selectAll)
            {
                SelectAll?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool CheckDoubleStringEq(string oldvalue, string newvalue)
        {
            if (double.TryParse(oldvalue, out double dOld) && double.TryParse(newvalue, out double dNew))
            {
                return ValuesEqualAtDisplayPrecision(dOld, dNew);
            }
            return false;
        }

        private bool ValuesEqualAtDisplayPrecision(double first, double second)
        {
            // Without a format the doubles are compared exactly.
            if (string.IsNullOrEmpty(DisplayFormat))
            {
                return first.Equals(second);
            }

            return string.Equals(
                first.ToString(DisplayFormat),
                second.ToString(DisplayFormat),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Forces value to be recalculated based on formatstring and precision.
        /// </summary>
        public void SetValueFormat(string formatString, int precision)
        {
            DisplayFormat = formatString;
            Precision = precision;
            // For example precision 3 gives a ScaledVariance of 1000.
            ScaledVariance = Math.Pow(10, precision);
            // The text is reformatted only while unfocused, so a format change does not overwrite
            // what the user is typing.
            if (!Focused)
            {
                UpdateDisplayValue(force: true, selectAll: false);
            }
            RaiseCommitStateChanged();
        }

        private void RaiseCommitStateChanged()
        {
            this.RaisePropertyChanged(nameof(CanCommit));
            this.RaisePropertyChanged(nameof(HasValueChange));
        }

        #region IEditableVm

        public bool IsDirty
        {
            // Dirty means the text differs character by character from the formatted Value, so
            // "1.0" against a formatted "1" is dirty although the numbers match.
            get => !string.Equals(
                DisplayValue,
                GetFormattedDisplayValue(),
                StringComparison.Ordinal);
        }

        #endregion

        #region INumericTextBox

        public bool Focused 
        {
            get => focused_;
            set => this.RaiseAndSetIfChanged(ref focused_, value);
        }

        public bool IsReadonly
        {
            get => isReadonly_;
            set => this.RaiseAndSetIfChanged(ref isReadonly_, value);
        }

        #endregion

        private string GetFormattedDisplayValue()
        {
            // Depends on the current DisplayFormat, so the result changes after SetValueFormat.
            return value_.ToString(DisplayFormat);
        }
    }
}
