/*
 * Builds Avalonia Expander control templates in code, in three layouts that differ only in grid
 * rows or columns, the toggle's theme key and which cell each part occupies. Each builder resolves
 * the name scope, wraps a fresh Grid in a Border that mirrors the expander's background, brush,
 * thickness and corner radius, then adds a toggle and a content presenter. The toggle and
 * presenter are registered as PART_toggle and PART_ContentPresenter. The toggle's IsChecked and
 * the presenter's visibility both follow the expander's IsExpanded property, which is how clicking
 * the header shows or hides the content.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;

namespace Solsarel.M50.Desktop;

public partial class App
{
    private partial class ExpanderTemplates
    {
        /// <summary>
        /// Content on top, toggle in the row below.
        /// </summary>
        public static object BuildRowRightTemplate(IServiceProvider serviceProvider)
        {
            // The "as" cast yields null when the provider has no INameScope, in which case the
            // parts are created but not registered by name.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
            // "*,Auto" gives row 0 all remaining height and sizes row 1 to the toggle, so the
            // header sits at the bottom.
            var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            var border = CreateExpanderBorder(grid);

            var toggle = CreateExpanderToggle(nameScope, "SimpleExpanderToggleButtonRightTheme");
            toggle.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
            grid.Children.Add(toggle);

            var presenter = CreateExpanderPresenter(nameScope);
            presenter.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
            grid.Children.Add(presenter);

            // The border, not the grid, is the template root, since CreateExpanderBorder made the
            // grid its child.
            return border;
        }

        /// <summary>
        /// Toggle in the left column, content on the right.
        /// </summary>
        public static object BuildColumnLeftTemplate(IServiceProvider serviceProvider)
        {
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
            // "Auto,*" sizes column 0 to the toggle and gives column 1 the rest, putting the
            // header on the left.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var border = CreateExpanderBorder(grid);

            var toggle = CreateExpanderToggle(nameScope, "SimpleExpanderToggleButtonLeftTheme");
            toggle.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
            grid.Children.Add(toggle);

            var presenter = CreateExpanderPresenter(nameScope);
            presenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            grid.Children.Add(presenter);

            return border;
        }

        /// <summary>
        /// Content on the left, toggle in the right column.
        /// </summary>
        public static object BuildColumnRightTemplate(IServiceProvider serviceProvider)
        {
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
            // Mirror of the left layout: column 0 stretches for content and column 1 is sized to
            // the toggle.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var border = CreateExpanderBorder(grid);

            var toggle = CreateExpanderToggle(nameScope, "SimpleExpanderToggleButtonRightTheme");
            toggle.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            grid.Children.Add(toggle);

            var presenter = CreateExpanderPresenter(nameScope);
            presenter.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
            grid.Children.Add(presenter);

            return border;
        }

        private static Border CreateExpanderBorder(Grid grid)
        {
            var border = new Border();
            // Template bindings let the expander's own Background, BorderBrush, BorderThickness
            // and CornerRadius settings drive the root border.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            border.Child = grid;
            return border;
        }

        private static ToggleButton CreateExpanderToggle(INameScope? nameScope, string themeKey)
        {
            var toggle = new ToggleButton { Name = "PART_toggle" };
            // The name is both set on the control and registered in the scope when one exists, so
            // lookups through either path find the same toggle.
            nameScope?.Register("PART_toggle", toggle);
            toggle.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty));
            toggle.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));
            // The expander's Header becomes the toggle's content, so the header is what the user
            // clicks.
            toggle.Bind(ContentControl.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
            // TwoWay makes a click on the toggle write IsExpanded back to the expander, while
            // setting IsExpanded elsewhere updates the toggle's checked state.
            toggle.Bind(ToggleButton.IsCheckedProperty, new TemplateBinding(Expander.IsExpandedProperty) { Mode = BindingMode.TwoWay });
            // If no resource matches the key, the toggle keeps whatever theme it would otherwise
            // get; the found value is applied as a ControlTheme.
            if (Application.Current?.TryFindResource(themeKey, out var theme) == true)
                toggle.SetValue(StyledElement.ThemeProperty, theme as ControlTheme, BindingPriority.Template);
            return toggle;
        }

        private static ContentPresenter CreateExpanderPresenter(INameScope? nameScope)
        {
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            nameScope?.Register("PART_ContentPresenter", presenter);
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // Visibility follows IsExpanded, so the content is collapsed whenever the toggle is
            // unchecked.
            presenter.Bind(Visual.IsVisibleProperty, new TemplateBinding(Expander.IsExpandedProperty));
            return presenter;
        }
    }
}
