/*
 * Builds an Avalonia ControlTheme for ToggleSwitch in code rather than XAML. Base setters supply
 * the foreground, alignment, font size, the knob slide animation and a deferred template. Nested
 * styles then recolor, show or hide named template parts for the pointer-over, pressed, disabled,
 * checked and unchecked states. Resource binds each color to a dynamic resource key, so colors
 * re-resolve when those resources change. PartStyle builds the `^:state /template/ Type#Name`
 * selector shared by every state-and-part pair, so a style only takes effect if the template
 * contains a part of that type and name.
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
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
  private partial class ExpanderTemplates
  {
    /// <summary>
    /// Control theme of the ToggleSwitch.
    /// </summary>
    public static object BuildToggleSwitchTheme(IServiceProvider serviceProvider)
    {
      // Nested styles below start from Selectors.Nesting, the `^` selector, which refers to this
      // theme's ToggleSwitch target.
      var theme = new ControlTheme { TargetType = typeof(ToggleSwitch) };
      // One brush instance is reused by every setter below that clears a background to
      // transparent.
      var transparent = new ImmutableSolidColorBrush(Colors.Transparent);

      // Setters
      theme.Add(Resource(TemplatedControl.ForegroundProperty, "ThemeForegroundColor"));
      // Left and center alignment keeps the switch at its natural size instead of stretching to
      // fill its slot.
      theme.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
      theme.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
      theme.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
      theme.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
      theme.Add(Resource(TemplatedControl.FontSizeProperty, "FontSizeNormal"));
      // Animates changes to Canvas.Left over 200 ms with a cubic ease-out, so the knob slides
      // between positions instead of jumping.
      theme.Add(new Setter(ToggleSwitch.KnobTransitionsProperty, new Transitions
      {
        new DoubleTransition
        {
          Easing = new CubicEaseOut(),
          Property = Canvas.LeftProperty,
          Duration = TimeSpan.FromMilliseconds(200)
        }
      }));
      // The template content is a factory delegate, so BuildToggleSwitchTemplate runs when the
      // template is built, not when the theme is created.
      theme.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
      {
        Content = (Func<IServiceProvider, object>)(provider => BuildToggleSwitchTemplate(provider))
      }));

      // Empty content
      var emptyContent = new Style
      {
        Selector = Selectors.Nesting(null).Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter").Class(":empty")
      };
      // When the content presenter carries the :empty class, its margin is zeroed so no blank gap
      // is left beside the switch.
      emptyContent.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
      theme.Add(emptyContent);

      // Pointer over
      theme.Add(PartStyle(":pointerover", typeof(Border), "OuterBorder",
        Resource(Border.BorderBrushProperty, "ThemeBorderHighColor"),
        new Setter(Border.BackgroundProperty, transparent)));
      theme.Add(PartStyle(":pointerover", typeof(Ellipse), "SwitchKnobOff",
        Resource(Shape.FillProperty, "ThemeBorderHighColor")));
      theme.Add(PartStyle(":pointerover", typeof(Ellipse), "SwitchKnobOn",
        Resource(Shape.FillProperty, "HighlightForegroundColor")));
      // Pointer-over tints the knob bounds with ThemeAccentColor2, and pressed uses
      // ThemeAccentColor3.
      theme.Add(PartStyle(":pointerover", typeof(Border), "SwitchKnobBounds",
        Resource(Border.BackgroundProperty, "ThemeAccentColor2"),
        Resource(Border.BorderBrushProperty, "ThemeAccentColor2")));
      theme.Add(PartStyle(":pointerover", typeof(Grid), "SwitchAreaGrid",
        new Setter(Panel.BackgroundProperty, transparent)));

      // Pressed
      theme.Add(PartStyle(":pressed", typeof(Border), "OuterBorder",
        Resource(Border.BorderBrushProperty, "ThemeBorderHighColor"),
        Resource(Border.BackgroundProperty, "ThemeControlMidHighColor")));
      // These pressed styles come after the pointer-over ones, so when both states match they win
      // over pointer-over.
      theme.Add(PartStyle(":pressed", typeof(Border), "SwitchKnobBounds",
        Resource(Border.BackgroundProperty, "ThemeAccentColor3"),
        Resource(Border.BorderBrushProperty, "ThemeAccentColor3")));
      theme.Add(PartStyle(":pressed", typeof(Ellipse), "SwitchKnobOff",
        Resource(Shape.FillProperty, "ThemeBorderHighColor")));
      theme.Add(PartStyle(":pressed", typeof(Ellipse), "SwitchKnobOn",
        Resource(Shape.FillProperty, "HighlightForegroundColor")));
      theme.Add(PartStyle(":pressed", typeof(Grid), "SwitchAreaGrid",
        new Setter(Panel.BackgroundProperty, transparent)));

      // Disabled
      var disabled = new Style { Selector = Selectors.Nesting(null).Class(":disabled") };
      // The disabled foreground is set on the control itself rather than on a template part.
      disabled.Add(Resource(TemplatedControl.ForegroundProperty, "ThemeForegroundLowColor"));
      theme.Add(disabled);
      theme.Add(PartStyle(":disabled", typeof(Border), "OuterBorder",
        Resource(Border.BorderBrushProperty, "ThemeForegroundLowColor"),
        new Setter(Border.BackgroundProperty, transparent)));
      theme.Add(PartStyle(":disabled", typeof(Ellipse), "SwitchKnobOff",
        Resource(Shape.FillProperty, "ThemeForegroundLowColor")));
      theme.Add(PartStyle(":disabled", typeof(Ellipse), "SwitchKnobOn",
        Resource(Shape.FillProperty, "HighlightForegroundColor")));
      theme.Add(PartStyle(":disabled", typeof(Border), "SwitchKnobBounds",
        Resource(Border.BackgroundProperty, "ThemeForegroundLowColor"),
        Resource(Border.BorderBrushProperty, "ThemeForegroundLowColor")));

      // Checked
      theme.Add(PartStyle(":checked", typeof(Border), "OuterBorder", new Setter(Visual.OpacityProperty, 0d)));
      // Checked and unchecked swap parts by opacity instead of visibility, so hidden parts keep
      // their layout space. OuterBorder and SwitchKnobOff fade out while SwitchKnobBounds and
      // SwitchKnobOn appear, and the on and off content presenters swap the same way.
      theme.Add(PartStyle(":checked", typeof(Ellipse), "SwitchKnobOff", new Setter(Visual.OpacityProperty, 0d)));
      theme.Add(PartStyle(":checked", typeof(Border), "SwitchKnobBounds", new Setter(Visual.OpacityProperty, 1d)));
      theme.Add(PartStyle(":checked", typeof(Ellipse), "SwitchKnobOn", new Setter(Visual.OpacityProperty, 1d)));
      theme.Add(PartStyle(":checked", typeof(ContentPresenter), "PART_OffContentPresenter", new Setter(Visual.OpacityProperty, 0d)));
      theme.Add(PartStyle(":checked", typeof(ContentPresenter), "PART_OnContentPresenter", new Setter(Visual.OpacityProperty, 1d)));

      // Unchecked
      theme.Add(PartStyle(":unchecked", typeof(Border), "OuterBorder", new Setter(Visual.OpacityProperty, 1d)));
      // This mirrors the checked block part for part. A null IsChecked matches neither class, so
      // the opacities are left to the template.
      theme.Add(PartStyle(":unchecked", typeof(Ellipse), "SwitchKnobOff", new Setter(Visual.OpacityProperty, 1d)));
      theme.Add(PartStyle(":unchecked", typeof(Ellipse), "SwitchKnobOn", new Setter(Visual.OpacityProperty, 0d)));
      theme.Add(PartStyle(":unchecked", typeof(Border), "SwitchKnobBounds", new Setter(Visual.OpacityProperty, 0d)));
      theme.Add(PartStyle(":unchecked", typeof(ContentPresenter), "PART_OffContentPresenter", new Setter(Visual.OpacityProperty, 1d)));
      theme.Add(PartStyle(":unchecked", typeof(ContentPresenter), "PART_OnContentPresenter", new Setter(Visual.OpacityProperty, 0d)));

      return theme;
    }

    /// <summary>
    /// Setter bound to a dynamic resource.
    /// </summary>
    private static Setter Resource(AvaloniaProperty property, string resourceKey)
    {
      // DynamicResourceExtension looks the key up in the element's resource scope, and the value
      // updates if that resource is replaced.
      return new Setter(property, new DynamicResourceExtension(resourceKey));
    }

    /// <summary>
    /// Style for a named template part while the control is in the given state: ^:state /template/ Type#Name
    /// </summary>
    private static Style PartStyle(string pseudoClass, Type partType, string partName, params Setter[] setters)
    {
      // Example: PartStyle(":pressed", typeof(Border), "SwitchKnobBounds", ...) produces
      // `^:pressed /template/ Border#SwitchKnobBounds`, matching only the Border named
      // SwitchKnobBounds inside the template while the control is pressed.
      var style = new Style
      {
        Selector = Selectors.Nesting(null).Class(pseudoClass).Template().OfType(partType).Name(partName)
      };

      // Setters are added in the order given. With no setters the style still matches but changes
      // nothing.
      foreach (var setter in setters)
        style.Add(setter);

      return style;
    }
  }
}
