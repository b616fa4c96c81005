/*
 * Describes one tab: title, icon key and tooltip raise change notifications, and the hosted view
 * model is fixed at construction and must be non-null.
 */
using ReactiveUI;
using System;

namespace Solsarel.Core.Gui.Tabs
{
	public class TabVm : ReactiveObject
	{
		public string Title
		{
			get { return title_; }
			set { this.RaiseAndSetIfChanged(ref title_, value); }
		}

		public string IconKey
		{
			get { return iconKey_; }
			set { this.RaiseAndSetIfChanged(ref iconKey_, value); }
		}

		public string Tooltip
		{
			get { return tooltip_; }
			set { this.RaiseAndSetIfChanged(ref tooltip_, value); }
		}

		public VmBase ViewModel { get; }

		public TabVm(VmBase viewmodel)
		{
			ViewModel = viewmodel ?? throw new ArgumentNullException(nameof(viewmodel));
		}

		private string title_;
		private string iconKey_;
		private string tooltip_;
	}
}
