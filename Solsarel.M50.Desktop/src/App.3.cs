/*
 * Builds Avalonia control templates for an Expander whose content opens above, to the left of, or
 * to the right of its header toggle. Each factory makes a two-track Grid and passes it to one
 * shared builder, which puts a toggle button and a content presenter in opposite tracks. The
 * builder binds the border, toggle and presenter to the expander's own properties and registers
 * the two named parts in the template's name scope.
 */
namespace Solsarel.M50.Desktop;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Main.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.IO.Compression;

public partial class App : Application
{
    private static FuncControlTemplate<Expander> CreateExpanderUpTemplate() =>
        new((expander, scope) =>
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            // The toggle sits in the Auto row 1 at the bottom, and the content fills star row 0
            // above it, so the expander opens upward.
            return BuildExpanderTemplate(expander, scope, grid, Grid.RowProperty, 1, 0, "SimpleExpanderToggleButtonUpTheme");
        });

    private static FuncControlTemplate<Expander> CreateExpanderLeftTemplate() =>
        new((expander, scope) =>
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // The toggle takes the Auto column 0, and the content fills the star column to its
            // right.
            return BuildExpanderTemplate(expander, scope, grid, Grid.ColumnProperty, 0, 1, "SimpleExpanderToggleButtonLeftTheme");
        });

    private static FuncControlTemplate<Expander> CreateExpanderRightTemplate() =>
        new((expander, scope) =>
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // This mirrors the left layout: the content fills column 0 and the toggle sits in the
            // Auto column 1.
            return BuildExpanderTemplate(expander, scope, grid, Grid.ColumnProperty, 1, 0, "SimpleExpanderToggleButtonRightTheme");
        });

    private static Control BuildExpanderTemplate(
        Expander expander,
        INameScope scope,
        Grid grid,
        AttachedProperty<int> position,
        int togglePosition,
        int contentPosition,
        string toggleThemeKey)
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        border.Child = grid;

        var toggle = new ToggleButton { Name = "PART_toggle" };
        grid.Children.Add(toggle);
        // The part is registered under the same name as its Name, so lookups by that name in the
        // template scope find this instance.
        scope.Register("PART_toggle", toggle);
        // The position is the Grid row or column property passed in, so one builder serves both
        // row and column layouts.
        toggle.SetValue(position, togglePosition, BindingPriority.Template);
        toggle.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty));
        toggle.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));
        toggle.Bind(ContentControl.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        // TwoWay lets a click on the toggle write IsExpanded back to the expander, and outside
        // changes to IsExpanded update the toggle.
        toggle.Bind(ToggleButton.IsCheckedProperty, new TemplateBinding(Expander.IsExpandedProperty) { Mode = BindingMode.TwoWay });
        // If the key is missing or not a ControlTheme, the toggle keeps its default theme.
        if (expander.FindResource(toggleThemeKey) is ControlTheme toggleTheme)
        {
            toggle.SetValue(StyledElement.ThemeProperty, toggleTheme, BindingPriority.Template);
        }

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        grid.Children.Add(presenter);
        scope.Register("PART_ContentPresenter", presenter);
        presenter.SetValue(position, contentPosition, BindingPriority.Template);
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        // When collapsed, the content is hidden and only the toggle's track keeps its size.
        presenter.Bind(Visual.IsVisibleProperty, new TemplateBinding(Expander.IsExpandedProperty));

        return border;
    }
}
