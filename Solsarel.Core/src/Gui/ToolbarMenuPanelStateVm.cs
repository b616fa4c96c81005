/*
 * Tracks the state of the toolbar menu popup. It records whether a content panel exists, whether
 * the popup is pinned, and whether it runs in panel mode, which can be moved and resized.
 * ShouldPopupStayOpen is true only when it is both pinned and in panel mode. Width and Height use
 * NaN to mean "no explicit size". Close resets the placement only when the popup is unpinned. Move
 * and Resize do nothing outside panel mode.
 */
using System;
using ReactiveUI;
using Solsarel.Core.Gui;

namespace Solsarel.Core.Gui
{
	public class ToolbarMenuPanelStateVm : ReactiveObject
	{
		public bool IsContentPanelAvailable
		{
			get { return isContentPanelAvailable_; }
			private set
			{
				if (isContentPanelAvailable_ == value)
				{
					return;
				}

				// The early return above ensures the dependent notification is raised only on a
				// real change.
				this.RaiseAndSetIfChanged(ref isContentPanelAvailable_, value);
				this.RaisePropertyChanged(nameof(IsPanelHeaderVisible));
			}
		}

		public bool IsPanelMode
		{
			get { return isPanelMode_; }
			private set
			{
				if (isPanelMode_ == value)
				{
					return;
				}

				this.RaiseAndSetIfChanged(ref isPanelMode_, value);
				this.RaisePropertyChanged(nameof(ShouldPopupStayOpen));
				this.RaisePropertyChanged(nameof(IsResizeGripVisible));
			}
		}

		public bool IsPinned
		{
			get { return isPinned_; }
			private set
			{
				if (isPinned_ == value)
				{
					return;
				}

				this.RaiseAndSetIfChanged(ref isPinned_, value);
				this.RaisePropertyChanged(nameof(ShouldPopupStayOpen));
			}
		}

		public double HorizontalOffset
		{
			get { return horizontalOffset_; }
			private set { this.RaiseAndSetIfChanged(ref horizontalOffset_, value); }
		}

		public double VerticalOffset
		{
			get { return verticalOffset_; }
			private set { this.RaiseAndSetIfChanged(ref verticalOffset_, value); }
		}

		public double Width
		{
			get { return width_; }
			private set { this.RaiseAndSetIfChanged(ref width_, value); }
		}

		public double Height
		{
			get { return height_; }
			private set { this.RaiseAndSetIfChanged(ref height_, value); }
		}

		public bool IsPanelHeaderVisible => IsContentPanelAvailable;

		public bool IsResizeGripVisible => IsPanelMode;

		public bool ShouldPopupStayOpen => IsPanelMode && IsPinned;

		/// <summary>
		/// Restores saved values after normalizing them. Restore(true, NaN, 12, -5, 300) gives
		/// horizontal offset 0, vertical offset 12, Width NaN and Height 300. Panel mode is set
		/// from availability and pinning together, so it can also turn off here.
		/// </summary>
		public void Restore(bool isPinned, double horizontalOffset, double verticalOffset, double? width, double? height)
		{
			IsPinned = isPinned;
			HorizontalOffset = NormalizeOffset(horizontalOffset);
			VerticalOffset = NormalizeOffset(verticalOffset);
			Width = NormalizeSize(width);
			Height = NormalizeSize(height);
			IsPanelMode = IsContentPanelAvailable && IsPinned;
		}

		public void SetContentPanelAvailable(bool isAvailable)
		{
			IsContentPanelAvailable = isAvailable;

			if (isAvailable)
			{
				if (IsPinned)
				{
					IsPanelMode = true;
				}

				return;
			}

			IsPanelMode = false;
		}

		public void PrepareForOpen()
		{
			if (IsContentPanelAvailable && IsPinned)
			{
				IsPanelMode = true;
			}
		}

		public void SetPinned(bool isPinned)
		{
			// Without a content panel, pinning is refused and forced to false. Unpinning does not
			// leave panel mode by itself; only Close or losing the panel does that.
			if (!IsContentPanelAvailable)
			{
				IsPinned = false;
				return;
			}

			IsPinned = isPinned;

			if (isPinned)
			{
				IsPanelMode = true;
			}
		}

		public void Close()
		{
			// A pinned popup ignores Close, which keeps its panel mode and placement.
			if (IsPinned)
			{
				return;
			}

			IsPanelMode = false;
			ResetTransientPlacement();
		}

		public void Move(double horizontalChange, double verticalChange)
		{
			if (!IsPanelMode)
			{
				return;
			}

			HorizontalOffset += horizontalChange;
			VerticalOffset += verticalChange;
		}

		public void Resize(double horizontalChange, double verticalChange, double minimumWidth, double minimumHeight, double currentWidth, double currentHeight)
		{
			if (!IsPanelMode)
			{
				return;
			}

			// A NaN size is first seeded from the currently measured size, so the change applies
			// to a real number.
			if (double.IsNaN(Width))
			{
				Width = currentWidth;
			}

			if (double.IsNaN(Height))
			{
				Height = currentHeight;
			}

			// The result is clamped to the minimum: Width 200, change -150 and minimum 100 give
			// 100.
			Width = Math.Max(minimumWidth, Width + horizontalChange);
			Height = Math.Max(minimumHeight, Height + verticalChange);
		}

		private void ResetTransientPlacement()
		{
			HorizontalOffset = 0;
			VerticalOffset = 0;
			Width = double.NaN;
			Height = double.NaN;
		}

		private static double NormalizeOffset(double value)
		{
			if (!IsUsableNumber(value))
			{
				return 0;
			}

			return value;
		}

		private static double NormalizeSize(double? value)
		{
			// Missing, NaN, infinite, zero or negative sizes all become NaN, meaning unsized.
			if (!value.HasValue || !IsUsableNumber(value.Value) || value.Value <= 0)
			{
				return double.NaN;
			}

			return value.Value;
		}

		private static bool IsUsableNumber(double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}

		private bool isContentPanelAvailable_;
		private bool isPanelMode_;
		private bool isPinned_;
		private double horizontalOffset_;
		private double verticalOffset_;
		private double width_ = double.NaN;
		private double height_ = double.NaN;
	}
}
