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
    /// A view model that impersonates a Windows CheckBox, but displays customised icons
    /// depending on the state of the boolean.
    /// </summary>
    public class IconCheckBoxVm : VmBase
    {
        private string falseIcon_ = "CloseThick";
        private string trueIcon_ = "CheckBold";
        private bool isChecked_;

        /// <summary>
        /// Gets or sets the icon when the state is <see langword="false"/>.
        /// </summary>
        /// <remarks>
        /// This icon establishes the control height.
        /// </remarks>
        public string FalseIcon { get => falseIcon_; set => this.RaiseAndSetIfChanged(ref falseIcon_, value); }

        /// <summary>
        /// Gets or sets the icon when the state is <see langword="true"/>.
        /// </summary>
        public string TrueIcon { get => trueIcon_; set => this.RaiseAndSetIfChanged(ref trueIcon_, value); }

        /// <summary>
        /// Gets or sets the check state.
        /// </summary>
        public bool IsChecked { get => isChecked_; set => this.RaiseAndSetIfChanged(ref isChecked_, value); }

        /// <summary>
        /// Gets the key of the active icon. Builds of this view model update data bindings to this key.
        /// </summary>
        public string ActiveIconKey
        {
            get
            {
                // When unchecked the false icon is returned, so a new instance starts on the false
                // icon because the check state defaults to false.
                if (!IsChecked)
                {
                    return FalseIcon;
                }

                return TrueIcon;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="IconCheckBoxVm"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translation service.</param>
        public IconCheckBoxVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator) : base(schedulerProvider, translator)
        {
            this.WhenActivated(disposables =>
            {
                // ActiveIconKey has no backing field, so views only refresh it when IsChecked
                // raises a change here, and only while the view model is active.
                this.WhenAnyValue(x => x.IsChecked)
                    .ObserveOn(SchedulerProvider.Dispatcher)
                    .Subscribe(_ => this.RaisePropertyChanged(nameof(ActiveIconKey)))
                    .DisposeWith(disposables);
            });
        }
    }
}
