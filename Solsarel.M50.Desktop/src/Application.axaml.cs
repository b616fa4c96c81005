/*
 * Builds in code a control template for a vertical Slider. The template is a three-column grid
 * whose middle column holds a thin track background and a Track. The Track carries two repeat
 * buttons and a thumb that draws a round dot. Each part is registered in the template's name
 * scope, so the Slider can find its track and buttons by their PART_ names. The
 * framework-initialization override only calls the base class.
 */
namespace Solsarel.M50.Desktop
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Styling;

    public partial class App : Application
    {
        public override void OnFrameworkInitializationCompleted()
        {
            base.OnFrameworkInitializationCompleted();
        }

        internal IControlTemplate CreateVerticalSliderTemplate()
        {
            return new FuncControlTemplate<Slider>((slider, scope) =>
            {
                // Only the middle column gets content here, so the Auto columns on either side
                // take no width. The middle column is at least 26 wide, which leaves room for the
                // 20-wide thumb.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto) { MinWidth = 26 },
                        new ColumnDefinition(GridLength.Auto)
                    }
                };

                // A 4-wide line drawn behind the track, stopped 6 pixels short at the top and at
                // the bottom.
                var trackBackground = new Border
                {
                    Name = "TrackBackground",
                    Width = 4,
                    Margin = new Thickness(0, 6, 0, 6),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(trackBackground, 1);
                scope.Register("TrackBackground", trackBackground);
                grid.Children.Add(trackBackground);

                // Both repeat buttons take their look from the SliderRepeatTrackTheme resource. If
                // that lookup gives no ControlTheme, the cast leaves Theme null.
                var decreaseButton = new RepeatButton
                {
                    Name = "PART_DecreaseButton",
                    Theme = this.FindResource("SliderRepeatTrackTheme") as ControlTheme
                };
                scope.Register("PART_DecreaseButton", decreaseButton);

                var increaseButton = new RepeatButton
                {
                    Name = "PART_IncreaseButton",
                    Theme = this.FindResource("SliderRepeatTrackTheme") as ControlTheme
                };
                scope.Register("PART_IncreaseButton", increaseButton);

                // The thumb's hit area is at least 20 by 20, while the dot drawn inside it is only
                // 12 by 12.
                var thumb = new Thumb
                {
                    Name = "thumb",
                    MinWidth = 20,
                    MinHeight = 20,
                    Template = new FuncControlTemplate<Thumb>((_, _) =>
                    {
                        var ellipse = new Ellipse
                        {
                            Width = 12,
                            Height = 12
                        };
                        // Binding to the resource observable, instead of reading the brush once,
                        // lets the fill follow later changes to ThemeAccentBrush.
                        ellipse.Bind(Shape.FillProperty, ellipse.GetResourceObservable("ThemeAccentBrush"));

                        return new Grid
                        {
                            Children = { ellipse }
                        };
                    })
                };
                scope.Register("thumb", thumb);

                // The Track places the decrease button, thumb and increase button along the
                // vertical axis.
                var track = new Track
                {
                    Name = "PART_Track",
                    Orientation = Orientation.Vertical,
                    DecreaseButton = decreaseButton,
                    IncreaseButton = increaseButton,
                    Thumb = thumb
                };
                Grid.SetColumn(track, 1);
                // Passes the slider's reversed-direction setting on to the track, so that flipping
                // it on the Slider also flips the track layout.
                track.Bind(Track.IsDirectionReversedProperty, new TemplateBinding(Slider.IsDirectionReversedProperty));
                scope.Register("PART_Track", track);
                grid.Children.Add(track);

                return grid;
            });
        }
    }
}
