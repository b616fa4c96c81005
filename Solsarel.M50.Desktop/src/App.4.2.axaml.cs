/*
 * Builds a toggle switch template in code for the Avalonia app and loads the App's XAML.
 * BuildToggleSwitchTemplate makes a root grid with two rows, a header presenter above and a switch
 * grid below. It registers the named parts in a NameScope and returns the root with that scope
 * attached. Fixed values go through Set at Template priority, links to the templated control go
 * through BindTemplate, and theme values go through BindResource. BindResource can turn colors
 * into brushes and doubles into grid lengths. All parts are registered before Complete is called,
 * and the scope is attached only after that.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Solsarel.M50.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Loads the XAML markup paired with App into this instance, which is where its resources
        /// and styles come from.
        /// </summary>
        public override void Initialize()
            => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Only hands off to the base, so no window or application lifetime is configured here.
            base.OnFrameworkInitializationCompleted();
        }

        private partial class ExpanderTemplates
        {
            /// <summary>
            /// Returns a new tree on each call, so each templated control gets its own elements and
            /// its own name scope.
            /// </summary>
            public static object BuildToggleSwitchTemplate(IServiceProvider serviceProvider)
            {
                // Collects the named parts so the control can look them up by name once the
                // template is applied.
                var nameScope = new NameScope();

                var root = new Grid();
                BindTemplate(root, Panel.BackgroundProperty, TemplatedControl.BackgroundProperty);
                // Row 0 sizes to the header and row 1 takes the remaining space for the switch.
                root.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                };

                var contentPresenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                root.Children.Add(contentPresenter);
                nameScope.Register("PART_ContentPresenter", contentPresenter);
                Set(contentPresenter, Grid.RowProperty, 0);
                // The resource is looked up through the presenter itself and is bound, not copied,
                // so later changes to the resource reach the margin.
                BindResource(contentPresenter, Layoutable.MarginProperty, contentPresenter, "ToggleSwitchTopHeaderMargin");
                BindTemplate(contentPresenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
                BindTemplate(contentPresenter, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
                // Lets an underscore in the header text mark an access key.
                Set(contentPresenter, ContentPresenter.RecognizesAccessKeyProperty, true);
                Set(contentPresenter, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top);

                var switchGrid = new Grid();
                root.Children.Add(switchGrid);
                Set(switchGrid, Grid.RowProperty, 1);
                // Read once at build time from application resources, not bound. If there is no
                // current application, the key is missing or the value is not a double, MinWidth
                // stays unset.
                if (Application.Current != null
                    && Application.Current.TryFindResource("ToggleSwitchThemeMinWidth", out var minWidth)
                    && minWidth is double minWidthValue)
                {
                    Set(switchGrid, Layoutable.MinWidthProperty, minWidthValue);
                }
                Set(switchGrid, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                Set(switchGrid, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top);

                var preContentRow = new RowDefinition();
                // The margin resource passes through ToGridLength, so a double of 6 becomes a
                // 6-pixel row height. The middle Auto row holds the track.
                BindResource(preContentRow, RowDefinition.HeightProperty, switchGrid, "ToggleSwitchPreContentMargin", ToGridLength);
                switchGrid.RowDefinitions.Add(preContentRow);
                var switchRow = new RowDefinition();
                Set(switchRow, RowDefinition.HeightProperty, GridLength.Auto);
                switchGrid.RowDefinitions.Add(switchRow);
                var postContentRow = new RowDefinition();
                BindResource(postContentRow, RowDefinition.HeightProperty, switchGrid, "ToggleSwitchPostContentMargin", ToGridLength);
                switchGrid.RowDefinitions.Add(postContentRow);

                var switchColumn = new ColumnDefinition();
                Set(switchColumn, ColumnDefinition.WidthProperty, GridLength.Auto);
                switchGrid.ColumnDefinitions.Add(switchColumn);
                var spacerColumn = new ColumnDefinition();
                // Fixed 12-pixel gap between the track in column 0 and the on/off label in column
                // 2. MaxWidth stops it from growing.
                Set(spacerColumn, ColumnDefinition.WidthProperty, new GridLength(12, GridUnitType.Pixel));
                Set(spacerColumn, ColumnDefinition.MaxWidthProperty, 12d);
                switchGrid.ColumnDefinitions.Add(spacerColumn);
                var labelColumn = new ColumnDefinition();
                Set(labelColumn, ColumnDefinition.WidthProperty, GridLength.Auto);
                switchGrid.ColumnDefinitions.Add(labelColumn);

                var switchAreaGrid = new Grid { Name = "SwitchAreaGrid" };
                switchGrid.Children.Add(switchAreaGrid);
                nameScope.Register("SwitchAreaGrid", switchAreaGrid);
                // Spans every row and column, and its transparent background is hit-testable, so
                // the whole switch area takes input and serves as the focus target.
                Set(switchAreaGrid, Grid.RowSpanProperty, 3);
                Set(switchAreaGrid, Grid.ColumnSpanProperty, 3);
                Set<IBrush?>(switchAreaGrid, Panel.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent));
                Set(switchAreaGrid, TemplatedControl.IsTemplateFocusTargetProperty, true);
                Set(switchAreaGrid, Layoutable.MarginProperty, new Thickness(0, 5, 0, 5));

                // The off and on presenters share column 2 and all rows, so they overlap. Nothing
                // here decides which one is visible.
                var offContentPresenter = new ContentPresenter { Name = "PART_OffContentPresenter" };
                switchGrid.Children.Add(offContentPresenter);
                nameScope.Register("PART_OffContentPresenter", offContentPresenter);
                Set(offContentPresenter, Grid.RowSpanProperty, 3);
                Set(offContentPresenter, Grid.ColumnProperty, 2);
                BindTemplate(offContentPresenter, ContentPresenter.ContentProperty, ToggleSwitch.OffContentProperty);
                BindTemplate(offContentPresenter, ContentPresenter.ContentTemplateProperty, ToggleSwitch.OffContentTemplateProperty);
                BindTemplate(offContentPresenter, Layoutable.HorizontalAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
                BindTemplate(offContentPresenter, Layoutable.VerticalAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);

                var onContentPresenter = new ContentPresenter { Name = "PART_OnContentPresenter" };
                switchGrid.Children.Add(onContentPresenter);
                nameScope.Register("PART_OnContentPresenter", onContentPresenter);
                Set(onContentPresenter, Grid.RowSpanProperty, 3);
                Set(onContentPresenter, Grid.ColumnProperty, 2);
                BindTemplate(onContentPresenter, ContentPresenter.ContentProperty, ToggleSwitch.OnContentProperty);
                BindTemplate(onContentPresenter, ContentPresenter.ContentTemplateProperty, ToggleSwitch.OnContentTemplateProperty);
                BindTemplate(onContentPresenter, Layoutable.HorizontalAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
                BindTemplate(onContentPresenter, Layoutable.VerticalAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);

                // Together with SwitchKnobBounds below, this forms an 80×40 pill: the corner
                // radius of 20 is half the height. Both sit in row 1, and the bounds border, added
                // later, draws on top.
                var outerBorder = new Border { Name = "OuterBorder" };
                switchGrid.Children.Add(outerBorder);
                nameScope.Register("OuterBorder", outerBorder);
                Set(outerBorder, Grid.RowProperty, 1);
                Set(outerBorder, Layoutable.HeightProperty, 40d);
                Set(outerBorder, Layoutable.WidthProperty, 80d);
                Set(outerBorder, Border.CornerRadiusProperty, new CornerRadius(20));
                Set<IBrush?>(outerBorder, Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent));
                BindResource(outerBorder, Border.BorderBrushProperty, outerBorder, "ThemeBorderMidColor", ToBrush);
                BindResource(outerBorder, Border.BorderThicknessProperty, outerBorder, "ToggleSwitchOuterBorderStrokeThickness");

                var knobBounds = new Border { Name = "SwitchKnobBounds" };
                switchGrid.Children.Add(knobBounds);
                nameScope.Register("SwitchKnobBounds", knobBounds);
                Set(knobBounds, Grid.RowProperty, 1);
                Set(knobBounds, Layoutable.HeightProperty, 40d);
                Set(knobBounds, Layoutable.WidthProperty, 80d);
                Set(knobBounds, Border.CornerRadiusProperty, new CornerRadius(20));
                // Fill and stroke both take the accent color, which ToBrush turns from a Color
                // into a brush.
                BindResource(knobBounds, Border.BackgroundProperty, knobBounds, "ThemeAccentColor", ToBrush);
                BindResource(knobBounds, Border.BorderBrushProperty, knobBounds, "ThemeAccentColor", ToBrush);
                BindResource(knobBounds, Border.BorderThicknessProperty, knobBounds, "ToggleSwitchOnStrokeThickness");

                // The 40-pixel-wide canvas is left-aligned on the 80-pixel track, so it covers
                // exactly one half of it.
                var switchKnob = new Canvas { Name = "PART_SwitchKnob" };
                switchGrid.Children.Add(switchKnob);
                nameScope.Register("PART_SwitchKnob", switchKnob);
                Set(switchKnob, Grid.RowProperty, 1);
                Set(switchKnob, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                Set(switchKnob, Layoutable.WidthProperty, 40d);
                Set(switchKnob, Layoutable.HeightProperty, 40d);

                // Placed inside the Canvas with no offsets set, so it sits at the canvas origin.
                var movingKnobs = new Grid { Name = "PART_MovingKnobs" };
                switchKnob.Children.Add(movingKnobs);
                nameScope.Register("PART_MovingKnobs", movingKnobs);
                Set(movingKnobs, Layoutable.WidthProperty, 40d);
                Set(movingKnobs, Layoutable.HeightProperty, 40d);

                // Both 20×20 knobs share the single cell of the 40×40 grid and are centered,
                // leaving 10 pixels on each side. SwitchKnobOff is added later, so it draws over
                // SwitchKnobOn.
                var knobOn = new Ellipse { Name = "SwitchKnobOn" };
                movingKnobs.Children.Add(knobOn);
                nameScope.Register("SwitchKnobOn", knobOn);
                BindResource(knobOn, Shape.FillProperty, knobOn, "HighlightForegroundColor", ToBrush);
                Set(knobOn, Layoutable.WidthProperty, 20d);
                Set(knobOn, Layoutable.HeightProperty, 20d);

                var knobOff = new Ellipse { Name = "SwitchKnobOff" };
                movingKnobs.Children.Add(knobOff);
                nameScope.Register("SwitchKnobOff", knobOff);
                BindResource(knobOff, Shape.FillProperty, knobOff, "ThemeBorderMidColor", ToBrush);
                Set(knobOff, Layoutable.WidthProperty, 20d);
                Set(knobOff, Layoutable.HeightProperty, 20d);

                // Complete comes after every Register call, and only then is the scope attached to
                // the root so parts can be found from it.
                nameScope.Complete();
                NameScope.SetNameScope(root, nameScope);
                return root;
            }

            /// <summary>
            /// Writes at Template priority, so local values and animations set on the same element
            /// take precedence.
            /// </summary>
            private static void Set<T>(AvaloniaObject target, StyledProperty<T> property, T value)
                => target.SetValue(property, value, BindingPriority.Template);

            /// <summary>
            /// A TemplateBinding ties the part's property to the named property of the control the
            /// template is applied to.
            /// </summary>
            private static void BindTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source)
                => AvaloniaObjectExtensions.Bind(target, property, new TemplateBinding(source));

            /// <summary>
            /// The observable emits the resource value found from host and emits again when the
            /// resource changes. The converter runs on each value, and the binding applies at
            /// Template priority.
            /// </summary>
            private static void BindResource(AvaloniaObject target, AvaloniaProperty property, IResourceHost host, string key, Func<object?, object?>? converter = null)
                => target.Bind(property, host.GetResourceObservable(key, converter), BindingPriority.Template);

            /// <summary>
            /// A Color becomes an immutable solid brush. Anything else, including an existing brush
            /// or null, passes through unchanged.
            /// </summary>
            private static object? ToBrush(object? value)
                => value is Color color ? new ImmutableSolidColorBrush(color) : value;

            /// <summary>
            /// A double becomes a pixel GridLength, so 4.0 gives 4 pixels. Other values pass
            /// through unchanged.
            /// </summary>
            private static object? ToGridLength(object? value)
                => value is double length ? new GridLength(length) : value;
        }
    }
}
