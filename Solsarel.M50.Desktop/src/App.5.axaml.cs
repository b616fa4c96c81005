/*
 * Builds in code the control theme for Avalonia's ToggleSwitch: base property setters, a slide
 * animation for the knob, a control template, and a set of nested styles that restyle named parts
 * of that template by state. The template's visual tree comes from
 * CreateToggleSwitchTemplateContent, and the nested styles find its elements by type and name
 * (OuterBorder, SwitchKnobOff, SwitchKnobOn, SwitchKnobBounds, SwitchAreaGrid and three
 * ContentPresenter parts). A renamed or retyped template element will no longer match its styles.
 * Most colours and the font size are dynamic resource references, so they are looked up at runtime
 * and follow changes to the resource dictionaries.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Returns a new ControlTheme on every call, so each caller gets its own instance. The theme
    /// depends on resource keys such as ThemeForegroundColor, FontSizeNormal, ThemeBorderHighColor,
    /// HighlightForegroundColor, ThemeAccentColor2, ThemeAccentColor3, ThemeControlMidHighColor and
    /// ThemeForegroundLowColor being defined wherever the theme is applied. Where one is missing,
    /// that setter has no resource to resolve and gives no usable value, but building the theme
    /// itself does not fail.
    /// </summary>
    private static ControlTheme CreateToggleSwitchTheme()
    {
        // In the Children styles, Nesting() stands for the ToggleSwitch the theme is applied to,
        // and Template() moves the match into that control's template, so names such as
        // OuterBorder are looked up among template parts and not in the window. The :checked and
        // :unchecked groups set the Opacity of the same six parts to opposite values. Checked
        // shows SwitchKnobBounds, SwitchKnobOn and PART_OnContentPresenter at 1 and hides
        // OuterBorder, SwitchKnobOff and PART_OffContentPresenter at 0; unchecked reverses all
        // six. Because both states set every one of these parts, no part keeps the opacity from
        // the previous state when the switch flips.
        return new ControlTheme(typeof(ToggleSwitch))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("ThemeForegroundColor")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("FontSizeNormal")),
                new Setter
                {
                    Property = ToggleSwitch.KnobTransitionsProperty,
                    Value = new Transitions
                    {
                        new DoubleTransition
                        {
                            // The knob moves by changing its Canvas.Left, so this transition turns
                            // each change of that value into a 200 ms slide with a cubic ease-out:
                            // fast at the start and slowing into its resting position.
                            // "CubicEaseOut" is parsed by name; an unknown name would make
                            // Easing.Parse fail while the theme is being built.
                            Property = Canvas.LeftProperty,
                            Easing = Easing.Parse("CubicEaseOut"),
                            Duration = TimeSpan.FromMilliseconds(200)
                        }
                    }
                },
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = CreateToggleSwitchTemplateContent()
                })
            },
            Children =
            {
                new Style(x =>
                        x.Nesting().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")
                            .Class(":empty"))
                    {
                        // :empty matches the content presenter only while it has no content to
                        // show, and this setter then sets its margin to zero, so a switch without
                        // header content does not reserve room for one. The brushes 0x00FFFFFF
                        // used in the hover and pressed styles below have alpha 00 in ARGB order
                        // and are therefore fully transparent: OuterBorder and SwitchAreaGrid keep
                        // their hit-test area but draw no fill. Disabled gives SwitchKnobOn the
                        // same HighlightForegroundColor that hover and pressed use, while the off
                        // knob and the knob bounds switch to ThemeForegroundLowColor.
                        Setters =
                        {
                            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0))
                        }
                    },

                new Style(x => x.Nesting().Template().Class(":pointerover").OfType<Border>().Name("OuterBorder"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderHighColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pointerover").OfType<Ellipse>().Name("SwitchKnobOff"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty, new DynamicResourceExtension("ThemeBorderHighColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pointerover").OfType<Ellipse>().Name("SwitchKnobOn"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty,
                            new DynamicResourceExtension("HighlightForegroundColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pointerover").OfType<Border>().Name("SwitchKnobBounds"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty,
                            new DynamicResourceExtension("ThemeAccentColor2")),
                        new Setter(Border.BorderBrushProperty,
                            new DynamicResourceExtension("ThemeAccentColor2"))
                    }
                },
                new Style(x =>
                                x.Nesting().Template().Class(":pointerover").OfType<Grid>().Name("SwitchAreaGrid"))
                            {
                                Setters =
                                {
                                    new Setter(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF))
                                }
                            },

                new Style(x => x.Nesting().Template().Class(":pressed").OfType<Border>().Name("OuterBorder"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ThemeControlMidHighColor")),
                        new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ThemeBorderHighColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pressed").OfType<Border>().Name("SwitchKnobBounds"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ThemeAccentColor3")),
                        new Setter(Border.BorderBrushProperty,
                            new DynamicResourceExtension("ThemeAccentColor3"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pressed").OfType<Ellipse>().Name("SwitchKnobOff"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty, new DynamicResourceExtension("ThemeBorderHighColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pressed").OfType<Ellipse>().Name("SwitchKnobOn"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty,
                            new DynamicResourceExtension("HighlightForegroundColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":pressed").OfType<Grid>().Name("SwitchAreaGrid"))
                {
                    Setters =
                    {
                        new Setter(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF))
                    }
                },
                new Style(x => x.Nesting().Class(":disabled"))
                    { Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ThemeForegroundLowColor")) } },
                new Style(x => x.Nesting().Template().Class(":disabled").OfType<Border>().Name("OuterBorder"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                        new Setter(Border.BorderBrushProperty,
                            new DynamicResourceExtension("ThemeForegroundLowColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":disabled").OfType<Ellipse>().Name("SwitchKnobOff"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty,
                            new DynamicResourceExtension("ThemeForegroundLowColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":disabled").OfType<Ellipse>().Name("SwitchKnobOn"))
                {
                    Setters =
                    {
                        new Setter(Shape.FillProperty,
                            new DynamicResourceExtension("HighlightForegroundColor"))
                    }
                },
                new Style(x => x.Nesting().Template().Class(":disabled").OfType<Border>().Name("SwitchKnobBounds"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty,
                            new DynamicResourceExtension("ThemeForegroundLowColor")),
                        new Setter(Border.BorderBrushProperty,
                            new DynamicResourceExtension("ThemeForegroundLowColor"))
                    }
                },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("OuterBorder"))
                    { Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("SwitchKnobOff"))
                    { Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("SwitchKnobBounds"))
                    { Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("SwitchKnobOn"))
                    { Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new Style(x => x.Nesting().Class(":checked").Template()
                    .OfType<ContentPresenter>()
                    .Name("PART_OffContentPresenter"))
                    { Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<ContentPresenter>()
                    .Name("PART_OnContentPresenter"))
                    { Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new Style(x => x.Nesting().Class(":unchecked").Template().OfType<Border>().Name("OuterBorder"))
                    { Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new Style(x => x.Nesting().Class(":unchecked").Template().OfType<Ellipse>().Name("SwitchKnobOff"))
                    { Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new Style(x => x.Nesting().Class(":unchecked").Template().OfType<Ellipse>().Name("SwitchKnobOn"))
                    { Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                new Style(x => x.Nesting().Class(":unchecked").Template().OfType<Border>().Name("SwitchKnobBounds"))
                    { Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                new Style(x => x.Nesting().Class(":unchecked").Template().OfType<ContentPresenter>()
                    .Name("PART_OffContentPresenter"))
                    { Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new Style(x =>
                        x.Nesting().Class(":unchecked").Template().OfType<ContentPresenter>()
                            .Name("PART_OnContentPresenter"))
                    { Setters = { new Setter(Visual.OpacityProperty, 0d) } }
            }
        };
    }
}
