/*
 * Keeps a list of navigation targets and switches which one is active, binding and unbinding view
 * models and raising ActiveTargetChanged after each navigation attempt. All public navigation goes
 * through DoNavigate, which deactivates the current view model before activating the new one and
 * remembers the outgoing navigable target as previous. A target that is not navigable runs as a
 * one-shot action: its view model is bound, activated, unbound and deactivated at once, and the
 * active target stays the same. DeactivateAll clears the active target but remembers it, so
 * ActivatePreviousTargetOrDefault can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Solsarel.Core.Navigation
{
    public class NavigationService
    {
        private readonly List<NavigationTarget> _navigationTargets = new List<NavigationTarget>();
        public IReadOnlyCollection<NavigationTarget> NavigationTargets => _navigationTargets;
        public NavigationTarget ActiveTarget { get; private set; }

        private NavigationTarget _previousTarget;

        public void RegisterNavigationTarget(NavigationTarget target)
        {
            // A target that is already registered is skipped, so registering it twice keeps one
            // entry.
            if (_navigationTargets.Contains(target))
                return;

            _navigationTargets.Add(target);
        }

        public async Task NavigateToUri(string uri)
        {
            if (uri == string.Empty)
                return;

            // First throws if no registered target has this Uri; only the empty string returns
            // early.
            await DoNavigate(_navigationTargets.First(x => x.Uri == uri));
        }

        public async Task ActivatePreviousTargetOrDefault()
        {
            if (_previousTarget is null)
            {
                await NavigateToDefault();
            }
            else
            {
                await DoNavigate(_previousTarget);
            }
        }

        public async Task DeactivateAll()
        {
            _previousTarget = ActiveTarget;

            foreach (var navigationTarget in _navigationTargets)
            {
                if (navigationTarget?.ViewModel?.IsActive ?? false)
                {
                    navigationTarget.ViewModel.UnbindView();
                    await navigationTarget.ViewModel.OnDeactivatedAsync();
                }
            }

            ActiveTarget = null;
        }

        public async Task NavigateBack()
        {
            await DoNavigate(_previousTarget);
        }

        public async Task NavigateToDefault()
        {
            await DoNavigate(_navigationTargets.FirstOrDefault());
        }

        private async Task DoNavigate(NavigationTarget target)
        {
            // Navigating to the active target returns without raising the event, including a null
            // target when nothing is active.
            if (target == ActiveTarget)
                return;

            if (target is not null && target.IsNavigable)
            {
                if (ActiveTarget?.ViewModel is not null)
                {
                    var vm = ActiveTarget.ViewModel;

                    vm.UnbindView();
                    await vm.OnDeactivatedAsync();
                }

                if (ActiveTarget is not null)
                {
                    ActiveTarget.IsActive = false;
                    // A non-navigable active target is not recorded, so back keeps pointing at the
                    // last navigable one.
                    _previousTarget = ActiveTarget.IsNavigable ? ActiveTarget : _previousTarget;
                }

                ActiveTarget = target;

                if (ActiveTarget?.ViewModel is not null)
                {
                    var vm = ActiveTarget.ViewModel;

                    vm.BindView();
                    await vm.OnActivatedAsync();
                    ActiveTarget.IsActive = true;
                }
            }
            else if (target?.ViewModel is not null)
            {
                var actionVm = target.ViewModel;

                actionVm.BindView();
                await actionVm.OnActivatedAsync();
                actionVm.UnbindView();
                await actionVm.OnDeactivatedAsync();
            }

            // Raised even when the active target did not change, as for a null target or an action
            // target.
            ActiveTargetChanged?.Invoke(this, ActiveTarget);
        }

        public event EventHandler<NavigationTarget> ActiveTargetChanged;
    }
}
