/*
 * Base view model holding one model of type T, raising a change notification when a different
 * model is assigned; scheduler and translator pass straight to VmBase.
 */
using System.Reactive;
using System.Reactive.Linq;
using Solsarel.Core.Domain;
using Solsarel.Core.Reactive;
using Solsarel.Core.Translation;
using ReactiveUI;

namespace Solsarel.Core.Gui
{
    public class DocumentVmBase<T> : VmBase, IModelVm
    {
        private T model_;

        public T Model
        {
            get => model_;
            set => this.RaiseAndSetIfChanged(ref model_, value);
        }

        public DocumentVmBase(ISchedulerProvider schedulerProvider, ITranslationProvider translator)
            : base(schedulerProvider, translator)
        { }
    }
}
