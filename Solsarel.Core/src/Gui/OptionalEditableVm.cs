using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// A view model for editing <typeparamref name="TModel"/> or null.
    /// </summary>
    /// <typeparam name="TModel">The model type to edit.</typeparam>
    public class OptionalEditableVm<TModel> : ReactiveObject, IActivatableViewModel, IOptionalEditableVm
    {
        /// <summary>
        /// The scheduler provider.
        /// </summary>
        protected readonly ISchedulerProvider schedulerProvider_;

        /// <summary>
        /// The translation provider.
        /// </summary>
        protected readonly ITranslationProvider translator_;

        /// <summary>
        /// Gets a titled flag that indicates if there is an <see cref="EditableVm" />.
        /// </summary>
        public TitledValueVm<bool> HasEditableVm { get; private set; }

        /// <summary>
        /// Gets the sub view model that is either active or not, depending on <see cref="HasEditableVm"/>.
        /// </summary>
        public EditableVmBase<TModel> EditableVm { get; private set; }

        /// <inheritdoc/>
        public TModel Model => HasEditableVm.Value ? EditableVm.Model : default;

        /// <inheritdoc/>
        public object EditableVmObject => EditableVm;

        /// <inheritdoc/>
        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        /// <summary>
        /// Creates a new instance of the <see cref="OptionalEditableVm{TModel}"/> class.
        /// </summary>
        /// <param name="schedulerProvider">The scheduler provider.</param>
        /// <param name="translator">The translation provider.</param>
        /// <param name="editableVm">The editable view model to control whether it it views a <typeparamref name="TModel"/> or not.</param>
        /// <param name="title">The view title which indicates the setting for not <see langword="null"/> model.</param>
        /// <exception cref="ArgumentNullException"><paramref name="schedulerProvider"/>, <paramref name="translator"/> or <paramref name="editableVm"/> is <see langword="null"/>.</exception>
        public OptionalEditableVm(ISchedulerProvider schedulerProvider, ITranslationProvider translator, EditableVmBase<TModel> editableVm, string title)
        {
            schedulerProvider_ = schedulerProvider ?? throw new ArgumentNullException(nameof(schedulerProvider));
            translator_ = translator ?? throw new ArgumentNullException(nameof(translator));
            EditableVm = editableVm ?? throw new ArgumentNullException(nameof(editableVm));
            // The flag starts false, so Model reads as default until a model is assigned or the
            // flag is set.
            HasEditableVm = new TitledValueVm<bool>() { Title = title };

            this.WhenActivated(disposables =>
            {
                // Model is computed, so it must be raised when either the flag or the inner model
                // changes.
                this.WhenAnyValue(x => x.HasEditableVm.Value, x=>x.EditableVm.Model)
                    .ObserveOn(schedulerProvider_.Dispatcher)
                    .Subscribe(_ => this.RaisePropertyChanged(nameof(Model)))
                    .DisposeWith(disposables);
            });
        }

        /// <summary>
        /// Assigns a model to this view model.
        /// </summary>
        /// <param name="model">The model to apply.</param>
        public void AssignModel(TModel model)
        {
            // The flag is set before the model is handed over, so a null model turns the optional
            // editor off while the inner editor still gets the null.
            HasEditableVm.Value = model != null;
            EditableVm.AssignModel(model);
        }
    }
}
