using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A VM to impersonate a text box that gets integer values whose lifetime is managed by this VM.
    /// </summary>
    public class IntInputTextBoxVm : ReactiveObject, IActivatableViewModel, INumericTextBox
    {
        private readonly ITranslationProvider translator_;
        private int value_;
        private int minValue_ = int.MinValue;

        /// <summary>
        /// The maximum value backing field.
        /// </summary>
        public int maxValue_ = int.MaxValue;
        /// <summary>
        /// Holds the raw text, which may be empty, only "-", or out of range while the user is
        /// typing. Value changes only on a commit or SetValue.
        /// </summary>
        private string displayValue_;
        private string validationMessage_;
        private bool focused_;
        private bool isReadonly_;

        /// <inheritdoc/>
        public int Value
        {
            get => value_;
            private set
            {
                this.RaiseAndSetIfChanged(ref value_, value);
                // IsDirty and HasValueChange are computed from Value, so they must be raised here
                // as well or bindings keep stale results.
                this.RaisePropertyChanged("IsDirty");
                this.RaisePropertyChanged("HasValueChange");
            }
        }

        /// <summary>
        /// Gets or sets the minimum value accepted by the control.
        /// </summary>
        public int MinValue
        {
            get => minValue_;
            set
            {
                this.RaiseAndSetIfChanged(ref minValue_, value);
                // A new bound can make the current text valid or invalid without any new typing,
                // so the message is worked out again against the new limit.
                ValidateDisplayValue(DisplayValue);
                RaiseCommitStateChanged();
            }
        }

        /// <summary>
        /// Gets or sets the maximum value accepted by the control.
        /// </summary>
        public int MaxValue
        {
            get => maxValue_;
            set
            {
                this.RaiseAndSetIfChanged(ref maxValue_, value);
                ValidateDisplayValue(DisplayValue);
                RaiseCommitStateChanged();
            }
        }

        /// <summary>
        /// Gets or sets the display value. This must be a valid int for the control to enter the <see cref="Value"/> type.
        /// </summary>
        public string DisplayValue
        {
            get => displayValue_;
            set
            {
                // This early return stops the validation and the notifications below when a view
                // writes back the same text.
                if (displayValue_ == value)
                {
                    return;
                }

                this.RaiseAndSetIfChanged(ref displayValue_, value);
                // This only validates and never sets Value, which changes only through TryCommit
                // or SetValue.
                ValidateDisplayValue(value);
                this.RaisePropertyChanged("IsDirty");
                RaiseCommitStateChanged();
            }
        }

        /// <summary>
        /// Gets the validation message, or an empty string if there is no error message.
        /// </summary>
        public string ValidationMessage
        {
            get => validationMessage_;
            private set
            {
                this.RaiseAndSetIfChanged(ref validationMessage_, value);
                this.RaisePropertyChanged("HasValidationError");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the view model has a validation error.
        /// </summary>
        public bool HasValidationError => !string.IsNullOrEmpty(ValidationMessage);

        /// <summary>
        /// Gets a value indicating whether the view model can commit.
        /// </summary>
        public bool CanCommit => TryGetCandidateValue(out _);

        /// <summary>
        /// Gets a value whether <see cref="DisplayValue"/> would create a change compare the current <see cref="Value"/>.
        /// </summary>
        public bool HasValueChange => TryGetCandidateValue(out int candidate) && !(value_ == candidate);

        /// <summary>
        /// Gets a value indicating whether <see cref="DisplayValue"/> has been manually set.
        /// </summary>
        public bool IsDirty => !CheckStringEq(DisplayValue, Value.ToString());

        /// <summary>
        /// Gets or sets a value indicating whether the control has focus.
        /// </summary>
        public bool Focused { get => focused_; set=>this.RaiseAndSetIfChanged(ref focused_, value); }

        /// <inheritdoc/>
        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        /// <summary>
        /// Gets or sets a value indicating whether the control is readonly.
        /// </summary>
        public bool IsReadonly { get => isReadonly_; set=>this.RaiseAndSetIfChanged(ref isReadonly_, value); }

        /// <summary>
        /// Raised when the control wants to select all content.
        /// </summary>
        public event EventHandler? SelectAll;

        /// <summary>
        /// Raised when the control wants to show the tip.
        /// </summary>
        public event EventHandler<string>? ShowTip;

        /// <summary>
        /// Creates a new instance of the <see cref="IntInputTextBoxVm"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translationProvider">The translation provider.</param>
        public IntInputTextBoxVm(ISchedulerProvider schedulerProvider, ITranslationProvider translationProvider)
        {
            if (schedulerProvider == null)
            {
                throw new ArgumentNullException(nameof(schedulerProvider));
            }

            // The scheduler provider is checked but never stored; only the translator is kept.
            translator_ = translationProvider ?? throw new ArgumentNullException(nameof(translationProvider));

            // This starts the text in step with Value, so a new box is neither dirty nor shows an
            // error.
            displayValue_ = Value.ToString();
            validationMessage_ = string.Empty;

            this.WhenActivated(disposables =>
            {
                this.WhenAnyValue(x => x.Focused)
                    .Subscribe(focused =>
                    {
                        // Gaining focus selects all the text. Losing focus commits only when the
                        // text differs from Value, so an unchanged box does not show messages
                        // again.
                        if (focused)
                        {
                            SelectAll?.Invoke(this, EventArgs.Empty);
                        }
                        else if (IsDirty)
                        {
                            TryCommit();
                        }
                    })
                    .DisposeWith(disposables);
            });
        }

        /// <summary>
        /// Acknowledges an accept key press.
        /// </summary>
        public void AcceptValueKeyPressed()
        {
            TryCommit();
        }

        /// <inheritdoc/>
        public bool TryCommit()
        {
            // Blank text becomes null, which int.TryParse rejects, so an empty box fails as an
            // invalid number and does not commit as zero.
            string? cleanDisplayValue = string.IsNullOrWhiteSpace(DisplayValue) ? null : DisplayValue.Trim();

            if (!int.TryParse(cleanDisplayValue, out int candidateValue))
            {
                SetValidationMessage(GetInvalidNumberString());
                return false;
            }

            // Both limits are inclusive. With MinValue 1 and MaxValue 10, both 1 and 10 are
            // accepted.
            if (candidateValue < MinValue || candidateValue > MaxValue)
            {
                SetValidationMessage(GetRangeString());
                return false;
            }

            // This guard avoids raising Value changes when the text only differs by formatting,
            // such as " 5" against 5.
            if (value_ != candidateValue)
            {
                Value = candidateValue;    
            }

            // Forcing the update rewrites the text in canonical form, so "007" becomes "7", and
            // selects all of it.
            UpdateDisplayValue(true);
            SetValidationMessage(string.Empty);

            return true;
        }

        /// <summary>
        /// This must use the same parsing and range rules as TryCommit so that CanCommit matches
        /// what a commit would do. It sets no message.
        /// </summary>
        private bool TryGetCandidateValue(out int candidate)
        {
            string? cleanDisplayValue = string.IsNullOrWhiteSpace(DisplayValue) ? null : DisplayValue.Trim();

            if(!int.TryParse(cleanDisplayValue, out candidate))
            {
                return false;
            }

            if(candidate < MinValue || candidate > MaxValue)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc/>
        public void CancelEdit()
        {
            UpdateDisplayValue(true);
            SetValidationMessage(string.Empty);
        }

        /// <inheritdoc/>
        public bool SetValue(int newvalue)
        {
            // The return value is true when the value had to be clamped, not when it was accepted.
            bool reject = true;

            // Out-of-range input is clamped to the nearest limit and not dropped. With limits 0 to
            // 100, 150 stores 100 and returns true.
            if(newvalue < MinValue)
            {
                newvalue = MinValue;
            }
            else if(newvalue > MaxValue)
            {
                newvalue = MaxValue;
            }
            else
            {
                reject = false;
            }

            Value = newvalue;

            // While focused the text the user is typing is left alone. Only Value and the message
            // change.
            if(!Focused)
            {
                UpdateDisplayValue(reject);
            }

            SetValidationMessage(reject ? GetRangeString() : string.Empty);

            return reject;
        }

        private void ValidateDisplayValue(string displayValue)
        {
            string? cleanDisplayValue = string.IsNullOrWhiteSpace(displayValue) ? null : displayValue.Trim();

            // An empty box or a lone "-" counts as an unfinished entry and shows no error, so
            // typing a negative number does not flash a message first.
            if (string.IsNullOrEmpty(cleanDisplayValue) || cleanDisplayValue == "-")
            {
                SetValidationMessage(string.Empty);
                return;
            }

            if (!int.TryParse(cleanDisplayValue, out int candidateValue))
            {
                SetValidationMessage(GetInvalidNumberString());
                return;
            }

            if (candidateValue < MinValue || candidateValue > MaxValue)
            {
                SetValidationMessage(GetRangeString());
                return;
            }

            SetValidationMessage(string.Empty);
        }

        private string GetInvalidNumberString()
        {
            return translator_.Translate("Enter a valid whole number");
        }

        private string GetRangeString()
        {
            // int.MinValue and int.MaxValue stand for "no limit", so a limit at either extreme is
            // left out of the message. If both are unlimited the message is empty.
            if (MinValue > int.MinValue)
            {
                if (MaxValue < int.MaxValue)
                {
                    // minV < v < maxV
                    return string.Format(translator_.Translate("Value must be between {0} and {1}"), MinValue, MaxValue);
                }
                else
                {
                    // minV < v
                    return string.Format(translator_.Translate("Value must be greater than {0}"), MinValue);
                }
            }
            else
            {
                if (MaxValue < int.MaxValue)
                {
                    // v < maxV
                    return string.Format(translator_.Translate("Value must be less than {0}"), MaxValue);
                }
                else
                {
                    // unconstrained
                    return string.Empty;
                }
            }
        }

        private void SetValidationMessage(string message)
        {
            // This raises ShowTip on every call, including with an empty message, so views can
            // also clear the tip through this event.
            ValidationMessage = message ?? string.Empty;
            ShowTip?.Invoke(this, ValidationMessage);
        }

        private void UpdateDisplayValue(bool force)
        {
            string newValue = Value.ToString();
            bool sameNumber = CheckStringEq(DisplayValue, newValue);

            // Without force, the text is only rewritten when it does not already stand for Value.
            if (force || !sameNumber)
            {
                DisplayValue = newValue;
            }

            if (force)
            {
                SelectAll?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool CheckStringEq(string oldvalue, string newvalue)
        {
            // Text that does not parse is never equal, so blank or "-" text always counts as
            // dirty.
            return int.TryParse(oldvalue, out int oldint) && int.TryParse(newvalue, out int newint) && oldint == newint;
        }

        private void RaiseCommitStateChanged()
        {
            this.RaisePropertyChanged("CanCommit");
            this.RaisePropertyChanged("HasValueChange");
        }
    }
}
