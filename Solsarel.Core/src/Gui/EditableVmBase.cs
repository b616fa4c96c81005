using System;
using System.Reactive;
using System.Reactive.Linq;
using Solsarel.Core.Domain;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;

namespace Solsarel.Core.Gui
{
    /// <summary>
    /// Base for editable view models that expose their model both typed and as object.
    /// </summary>
    public class EditableVmBase<T> : VmBase, IEditableVm, IModelVm
    {
        private T model_;
        public EditingVmCommonServices Services { get; }

        // Change notifications fire if the value is not yet set (initial load) or
        // if it changes to something that does not Equal the old value.
        public T Model {
            get => model_;
            protected set 
            {   
                // A null model_ always lets the set through, even when the new value is also null.
                // After that, changes are decided by the model's own Equals.
                if (model_ == null || !model_.Equals(value))
                {
                    this.RaiseAndSetIfChanged(ref model_, value);
                    // ModelObject reads model_, so it is raised here alongside Model.
                    this.RaisePropertyChanged(nameof(ModelObject));
                }
            }
        }

        public object ModelObject { get => model_; }

        /// <summary>
        /// services is dereferenced in the base call before the null check below, so a null
        /// argument fails there instead of throwing ArgumentNullException.
        /// </summary>
        public EditableVmBase(EditingVmCommonServices services)
            : base(services.SchedulerProvider, services.Translator)
        {
            Services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public virtual void AssignModel(T model)
        { 
            Model = model;
        }

        // Non-generic overload for callers that only know the model as object.
        public void AssignModel(object model)
        {
            // A null argument, or one that is not a T, throws ArgumentException.
            if (model is T m)
            {
                AssignModel(m);
                return;
            }

            throw new ArgumentException(nameof(model));
        }
    }
}
