using System;

namespace Solsarel.Core.Command
{
    /// <summary>
    /// Carries out commands of one type; Enabled says whether it would act now, and EnabledObs
    /// reports each change of it.
    /// </summary>
    public interface ICommandHandler<in TCommand>
    {
        bool Enabled { get; }

        IObservable<bool> EnabledObs { get; }

        void Execute(TCommand command);
    }
}
