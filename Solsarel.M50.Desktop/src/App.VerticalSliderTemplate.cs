/*
 * Builds a vertical slider template in code: a three-column grid whose middle column holds a thin
 * background border and a vertical Track tied to the Slider through template bindings. Each named
 * part (the background, PART_Track, both repeat buttons and the thumb) is registered in the given
 * name scope so the Slider can look it up by name after templating. Repeat buttons take the
 * "SliderRepeatTrackTheme" control theme when the application resources hold one. The thumb draws
 * a 12-pixel accent-filled circle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private static class VerticalSliderTemplate
    {
        public static Control Build(Slider slider, INameScope scope)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // The middle column is at least 26 pixels wide so the thumb, at least 20 pixels wide,
            // fits; the outer columns have no children and so size to zero.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { MinWidth = 26 });
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var trackBackground = new Border
            {
                Name = "TrackBackground",
                Width = 4,
                Margin = new Thickness(0, 6, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(trackBackground, 1);
            scope.Register("TrackBackground", trackBackground);
            grid.Children.Add(trackBackground);

            var track = new Track
            {
                Name = "PART_Track",
                Orientation = Orientation.Vertical,
                DecreaseButton = BuildRepeatButton("PART_DecreaseButton", scope),
                IncreaseButton = BuildRepeatButton("PART_IncreaseButton", scope),
                Thumb = BuildThumb(scope),
            };
            Grid.SetColumn(track, 1);
            // These template bindings keep the track's direction, range and value in step with the
            // owning Slider.
            track.Bind(Track.IsDirectionReversedProperty, new TemplateBinding(Slider.IsDirectionReversedProperty));
            track.Bind(Track.MinimumProperty, new TemplateBinding(Slider.MinimumProperty));
            track.Bind(Track.MaximumProperty, new TemplateBinding(Slider.MaximumProperty));
            // Template bindings flow one way by default, so TwoWay is what lets dragging the thumb
            // or clicking the repeat buttons write the new value back to the Slider.
            track.Bind(Track.ValueProperty, new TemplateBinding(Slider.ValueProperty) { Mode = BindingMode.TwoWay });
            scope.Register("PART_Track", track);
            grid.Children.Add(track);

            return grid;
        }

        private static RepeatButton BuildRepeatButton(string name, INameScope scope)
        {
            var button = new RepeatButton { Name = name };
            // With no current application, or a resource of another type under that key, the
            // button keeps its default theme.
            if (Application.Current?.FindResource("SliderRepeatTrackTheme") is ControlTheme theme)
            {
                button.Theme = theme;
            }
            scope.Register(name, button);
            return button;
        }

        private static Thumb BuildThumb(INameScope scope)
        {
            var thumb = new Thumb
            {
                Name = "thumb",
                MinWidth = 20,
                MinHeight = 20,
                Template = new FuncControlTemplate<Thumb>((_, _) => BuildThumbContent()),
            };
            scope.Register("thumb", thumb);
            return thumb;
        }

        private static Control BuildThumbContent()
        {
            var ellipse = new Ellipse { Width = 12, Height = 12 };
            // A dynamic resource, so the fill follows any later change to "ThemeAccentBrush".
            ellipse.Bind(Shape.FillProperty, new DynamicResourceExtension("ThemeAccentBrush"));
            return new Grid { Children = { ellipse } };
        }
    }
}
