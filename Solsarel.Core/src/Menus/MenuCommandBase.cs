/*
 * Adapts a command handler into a reactive menu command. Title, icon, width and tooltips are
 * stored locally with change notification. Enabled state is read straight from the handler and
 * re-announced whenever the handler's observable emits.
 */
using Solsarel.Core.Command;
using System;
using ReactiveUI;

namespace Solsarel.Core.Menus
{
    public class MenuCommandBase<T> : ReactiveObject, IMenuCommand
    {
        protected ICommandHandler<T> CommandHandler { get; }

        private String title_;
        private String iconKey_;
        private Double titleMinWidth_;

        public Boolean Enabled
        {
            // Not stored here; each read asks the handler, so the value is whatever the handler
            // reports at that moment.
            get { return CommandHandler.Enabled; }
        }
        public IObservable<Boolean> EnabledObs
        {
            get { return CommandHandler.EnabledObs; }
        }

        public String Title
        {
            get { return title_; }
            set { this.RaiseAndSetIfChanged(ref title_, value); }
        }
        /// <summary>
        /// A key used to lookup an icon from a registry service
        /// </summary>
        public String IconKey
        {
            get { return iconKey_; }
            set { this.RaiseAndSetIfChanged(ref iconKey_, value); }
        }
        public Double TitleMinWidth
        {
            get { return titleMinWidth_; }
            set { this.RaiseAndSetIfChanged(ref titleMinWidth_, value); }
        }
        private String tooltip_ = String.Empty;
        private String tooltipDetails_ = String.Empty;

        public String Tooltip
        {
            get { return tooltip_; }
            set { this.RaiseAndSetIfChanged(ref tooltip_, value); }
        }
        public String TooltipDetails
        {
            get { return tooltipDetails_; }
            set { this.RaiseAndSetIfChanged(ref tooltipDetails_, value); }
        }

        public MenuCommandBase(ICommandHandler<T> commandHandler)
        {
            // A handler is required because Enabled, EnabledObs and the subscription below all
            // dereference it.
            if (commandHandler == null) throw new ArgumentNullException(nameof(commandHandler));

            CommandHandler = commandHandler;

            // Every value from the handler's observable raises PropertyChanged for Enabled, so
            // bound views re-read the handler even though Enabled has no setter.
            EnabledObs.Subscribe(x =>
            {
                this.RaisePropertyChanged(nameof(Enabled));
            });
        }

        /// <summary>
        /// Empty by default; derived commands supply behaviour by overriding it.
        /// </summary>
        public virtual void Execute()
        {
        }
    }
}
