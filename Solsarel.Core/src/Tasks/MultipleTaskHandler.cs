/*
 * Keeps the set of tasks reported by TaskCommand messages, one entry per owner and name. Execute
 * adds, replaces or removes an entry inside a single Edit. Subscribers to TaskList therefore
 * receive each command as one change set.
 */
using DynamicData;
using Solsarel.Core.Command;
using System;
using System.Linq;
using System.Reactive.Linq;

namespace Solsarel.Core.Tasks
{
    public class MultipleTaskHandler : ICommandHandler<TaskCommand>
    {
        #region Members

        private SourceList<TaskCommand> taskList_ = new SourceList<TaskCommand>();

        #endregion Members

        #region Properties

        public IObservable<bool> EnabledObs => Observable.Return(true);
        public bool Enabled => true;
        private IObservableList<TaskCommand> taskListRo_;

        /// <summary>
        /// The read-only view is created on first access and cached.
        /// </summary>
        public IObservableList<TaskCommand> TaskList => taskListRo_ ?? (taskListRo_ = taskList_.AsObservableList());

        #endregion Properties

        #region Command Handling

        public void Execute(TaskCommand command)
        {
            // A null command is ignored rather than rejected.
            if (null != command)
            {
                taskList_.Edit((innerlist) =>
                {
                    // TaskOwner is typed object, so owners are compared by reference; names are
                    // compared by string value.
                    var existing = innerlist.FirstOrDefault((x) => (x.TaskOwner == command.TaskOwner) && (x.TaskName == command.TaskName));

                    // A new pair is added only when RemoveTask is not set, so a remove for an
                    // unknown task leaves nothing behind.
                    if (null == existing)
                    {
                        if (!command.RemoveTask)
                        { innerlist.Add(command); }
                    }
                    else
                    {
                        // The stored command is swapped for the new one, so observers see the new
                        // description and progress as a list change.
                        if (!command.RemoveTask)
                        { innerlist.Replace(existing, command); }
                        else
                        { innerlist.Remove(existing); }
                    }
                });
            }
        }

        #endregion Command Handling
    }
}
