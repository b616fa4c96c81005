/*
 * Mirrors an observable list of displayable values as radio button view models and keeps a single
 * selected value in step with them in both directions. On activation it picks the first value when
 * nothing is selected, then projects each value into a RadioButtonVm on the dispatcher. A button
 * turning selected clears every other button and becomes SelectedValue. A change to SelectedValue
 * marks its matching button, which loops back through the first subscription to clear the rest.
 */
using DynamicData;
using DynamicData.Binding;
using Solsarel.Core.Reactive;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model that displays a list of view models as radio buttons.
    /// </summary>
    public class RadioButtonGroupVm : ReactiveObject, IActivatableViewModel
    {
        private readonly IObservableList<IDisplayableValue> values_;
        private readonly ISchedulerProvider schedulerProvider_;
        /// <summary>
        /// Null until the view model is first activated and the Bind call fills it.
        /// </summary>
        private ReadOnlyObservableCollection<RadioButtonVm> buttons_;
        private IDisplayableValue selectedValue_;

        /// <summary>
        /// Gets the child items as radio boxes.
        /// </summary>
        public ReadOnlyObservableCollection<RadioButtonVm> Buttons => buttons_;

        /// <summary>
        /// Gets or sets the selected value.
        /// </summary>
        public IDisplayableValue SelectedValue { get => selectedValue_; set => this.RaiseAndSetIfChanged(ref selectedValue_, value); }

        /// <summary>
        /// An activator for the view model.
        /// </summary>
        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        /// <summary>
        /// Creates a new instance of the <see cref="RadioButtonGroupVm"/> class.
        /// </summary>
        /// <param name="values">The values to display.</param>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <exception cref="ArgumentNullException"><paramref name="values"/> or <paramref name="schedulerProvider"/> is <see langword="null"/>.</exception>
        public RadioButtonGroupVm(IObservableList<IDisplayableValue> values, ISchedulerProvider schedulerProvider)
        {
            values_ = values ?? throw new ArgumentNullException(nameof(values));
            schedulerProvider_ = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));

            this.WhenActivated(disposables =>
            {
                if(SelectedValue == null)
                {
                    // An empty list leaves SelectedValue null here.
                    SelectedValue = values_.Items.FirstOrDefault();
                }

                // WhenPropertyChanged with notifyOnInitialValue also reports each new button's
                // starting state, which is false and so is ignored below.
                values_.Connect()
                    .Transform(x => new RadioButtonVm(x))
                    .ObserveOn(schedulerProvider_.Dispatcher)
                    .Bind(out buttons_)
                    .DisposeMany()
                    .WhenPropertyChanged(x => x.Selected, notifyOnInitialValue: true)
                    .Subscribe(x =>
                    {
                        // Only transitions to selected matter; the deselections made by the loop
                        // below also arrive here and must stop, or they would overwrite
                        // SelectedValue.
                        if (!x.Value)
                        {
                            return;
                        }

                        foreach(RadioButtonVm button in buttons_)
                        {
                            if(x.Sender == button)
                            {
                                continue;
                            }

                            button.Selected = false;
                        }

                        SelectedValue = x.Sender.ValueObject;
                    })
                    .DisposeWith(disposables);
                // Bind assigned buttons_ directly, so the view must be told that Buttons now
                // points at a collection.
                this.RaisePropertyChanged(nameof(Buttons));

                this.WhenAnyValue(x => x.SelectedValue)
                    .ObserveOn(schedulerProvider_.Dispatcher)
                    .Subscribe(x =>
                    {
                        foreach(RadioButtonVm button in buttons_)
                        {
                            // The == on the interface type compares references, so the match must
                            // be the same value instance held by the button.
                            if(button.ValueObject == SelectedValue && !button.Selected)
                            {
                                button.Selected = true;
                                // Stops at the first match; setting Selected feeds the first
                                // subscription, which deselects the other buttons.
                                return;
                            }
                        }
                    })
                    .DisposeWith(disposables);
            });
        }
    }
}
