/*
 * Builds shared UI resources as objects: three solid brushes from packed colour values, a set of
 * value converters, and a ControlTheme for GridSplitter. Each Build method returns a new instance
 * on every call. Build_16 ties the rest together: its preview-content and template setters wrap
 * Build_17 and Build_18 in templates that capture the service provider and call them each time a
 * template is applied.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Solsarel.Gui.Avalonia.Views.Converters;
using Solsarel.M50.Desktop.Views.Converters;

namespace Solsarel.M50.Desktop;

public partial class App : Application
{
    private partial class XamlClosure_1
    {
        /// <summary>
        /// Color.FromUInt32 reads the value as packed ARGB with alpha in the top byte. The provider
        /// argument is ignored here, as in every builder that names it _.
        /// </summary>
        public static object Build_1(IServiceProvider _)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(4288322202u)
            };
        }

        public static object Build_2(IServiceProvider _)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(4292072403u)
            };
        }

        public static object Build_3(IServiceProvider _)
        {
            return new SolidColorBrush
            {
                Color = Color.FromUInt32(4278190080u)
            };
        }

        /// <summary>
        /// From here to Build_15, each converter is created with no arguments and no setup, so each
        /// call yields an independent converter object.
        /// </summary>
        public static object Build_4(IServiceProvider _)
        {
            return new InventoryToIconDataConverter();
        }

        public static object Build_5(IServiceProvider _)
        {
            return new ImageKeyToPathConverter();
        }

        public static object Build_6(IServiceProvider _)
        {
            return new FavoriteToIconConverter();
        }

        public static object Build_7(IServiceProvider _)
        {
            return new StringToIconDataConverter();
        }

        public static object Build_8(IServiceProvider _)
        {
            return new ConnectionStateToIconConverter();
        }

        public static object Build_9(IServiceProvider _)
        {
            return new MachineStatusToIconConverter();
        }

        public static object Build_10(IServiceProvider _)
        {
            return new FileDialogNodeTypeToIconConverter();
        }

        public static object Build_11(IServiceProvider _)
        {
            return new VirtualKeyboardBoolToPasswordIconConverter();
        }

        public static object Build_12(IServiceProvider _)
        {
            return new FileNameRemoveExtensionConverter();
        }

        public static object Build_13(IServiceProvider _)
        {
            return new ByteSizeToHumanReadableConverter();
        }

        public static object Build_14(IServiceProvider _)
        {
            return new BoolToGridColumnSizeConverter();
        }

        public static object Build_15(IServiceProvider _)
        {
            return new BoolToHorizontalAlignmentConverter();
        }

        /// <summary>
        /// Setters are added in order to a theme targeting GridSplitter. MinWidth and MinHeight of
        /// 1 keep the splitter at least one unit wide and high, and Focusable lets it take keyboard
        /// focus.
        /// </summary>
        public static object Build_16(IServiceProvider serviceProvider)
        {
            var theme = new ControlTheme
            {
                TargetType = typeof(GridSplitter)
            };
            theme.Add(new Setter
            {
                Property = InputElement.FocusableProperty,
                Value = true
            });
            theme.Add(new Setter
            {
                Property = Layoutable.MinWidthProperty,
                Value = 1d
            });
            theme.Add(new Setter
            {
                Property = Layoutable.MinHeightProperty,
                Value = 1d
            });
            // DynamicResourceExtension resolves the key at runtime, so the background follows
            // whatever ThemeControlMidBrush resolves to in scope and updates if that resource
            // changes.
            theme.Add(new Setter
            {
                Property = TemplatedControl.BackgroundProperty,
                Value = new DynamicResourceExtension("ThemeControlMidBrush")
            });
            // The lambda defers Build_17 until preview content is needed, producing a new
            // Rectangle each time. The cast holds because Build_17 returns a Rectangle.
            theme.Add(new Setter
            {
                Property = GridSplitter.PreviewContentProperty,
                Value = new FuncTemplate<Control>(() => (Control)Build_17(serviceProvider))
            });
            // Both template arguments are ignored, and each application of the template builds a
            // fresh Border tree from Build_18.
            theme.Add(new Setter
            {
                Property = TemplatedControl.TemplateProperty,
                Value = new FuncControlTemplate((_, _) => (Control)Build_18(serviceProvider))
            });
            return theme;
        }

        public static object Build_17(IServiceProvider _)
        {
            var rectangle = new Rectangle();
            // Binding Fill to a dynamic resource, rather than assigning a brush, lets the preview
            // track changes to HighlightBrush.
            rectangle.Bind(Shape.FillProperty, new DynamicResourceExtension("HighlightBrush"));
            return rectangle;
        }

        public static object Build_18(IServiceProvider _)
        {
            var border = new Border();
            // TemplateBindings forward the four border-related properties from the templated
            // control, so values such as the Background set by the theme above reach this Border.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            // The icon is fixed at 30 by 30 with a margin of 5 on each side, so it needs 40 units
            // in each direction to show unclipped.
            border.Child = new PathIcon
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5d, 5d, 5d, 5d),
                Width = 30d,
                Height = 30d,
                Data = Icons.ArrowLeftRightBoldIconStreamData
            };
            return border;
        }
    }
}
