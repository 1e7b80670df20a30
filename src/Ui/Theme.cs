/*
 * Defines the application's palette as frozen brushes and provides factories for labels, flat
 * buttons, cards and drop shadows. NotifyKind is mapped to an accent colour, a tint, an outline
 * and an icon. Bill and Order each get their own values, and every other kind falls back to the
 * waiter set. Brushes are built by Freeze and Gradient from hex strings during static
 * initialization. Because each brush is frozen, it can be shared across threads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Ralverio.Core;

namespace Ralverio.Ui
{
    /// <summary>
    /// Brand palette and small control factories. Every brush is frozen so they can be shared across a
    /// thread and cost nothing to reuse.
    /// </summary>
    public static class Theme
    {
        // Neutral surfaces — light
        public static readonly Brush Bg = Freeze("#FAFBFC");
        /// <summary>
        /// Used by LoginWindow.Wrap as the input fill, with Stroke as its outline.
        /// </summary>
        public static readonly Brush Surface = Freeze("#FFFFFF");
        public static readonly Brush SurfaceAlt = Freeze("#F3F4F6");
        public static readonly Brush Stroke = Freeze("#E5E7EB");
        public static readonly Brush Text = Freeze("#1A1A1A");
        public static readonly Brush TextDim = Freeze("#6B7280");
        public static readonly Brush TextFaint = Freeze("#9CA3AF");

        // Brand — the accent orange + the notification kinds
        public static readonly Brush Accent = Freeze("#F15A24");
        /// <summary>
        /// These three are the per-kind accents returned by For.
        /// </summary>
        public static readonly Brush Waiter = Freeze("#F97316");   // waiter-call card
        public static readonly Brush Bill = Freeze("#A855F7");     // bill-request card
        public static readonly Brush Order = Freeze("#3B82F6");    // new-order card

        // Soft alert-card tints
        public static readonly Brush WaiterBg = Freeze("#FFF7ED");
        /// <summary>
        /// Each kind pairs a pale background with a slightly darker outline, which BgFor and
        /// LineFor return.
        /// </summary>
        public static readonly Brush WaiterLine = Freeze("#FED7AA");
        public static readonly Brush BillBg = Freeze("#FAF5FF");
        public static readonly Brush BillLine = Freeze("#E9D5FF");
        public static readonly Brush OrderBg = Freeze("#EFF6FF");
        public static readonly Brush OrderLine = Freeze("#BFDBFE");

        public static readonly Brush Ok = Freeze("#22C55E");
        public static readonly Brush Bad = Freeze("#DC2626");
        public static readonly Brush BadBg = Freeze("#FEE2E2");

        // Gradients reused for the attend button and the offline badge
        public static readonly Brush GreenGrad = Gradient("#22C55E", "#16A34A");
        public static readonly Brush AmberGrad = Gradient("#F59E0B", "#D97706");

        /// <summary>
        /// Checks Bill first, then Order. Any other value, including kinds added later to the enum,
        /// gets the waiter colour.
        /// </summary>
        public static Brush For(NotifyKind kind)
        {
            return kind == NotifyKind.Bill ? Bill
                 : (kind == NotifyKind.Order ? Order : Waiter);
        }

        public static Brush BgFor(NotifyKind kind)
        {
            return kind == NotifyKind.Bill ? BillBg
                 : (kind == NotifyKind.Order ? OrderBg : WaiterBg);
        }

        public static Brush LineFor(NotifyKind kind)
        {
            return kind == NotifyKind.Bill ? BillLine
                 : (kind == NotifyKind.Order ? OrderLine : WaiterLine);
        }

        /// <summary>
        /// The waiter icon is the same bell that LoginWindow shows above its title.
        /// </summary>
        public static string IconFor(NotifyKind kind)
        {
            return kind == NotifyKind.Bill ? "💰" : (kind == NotifyKind.Order ? "🛒" : "🛎");
        }

        /// <summary>
        /// ColorConverter throws on a string it cannot parse. Because these calls run in static
        /// field initializers, such an exception would surface as a type-initialization failure on
        /// the first use of Theme.
        /// </summary>
        public static Brush Gradient(string from, string to)
        {
            // The points are relative to the painted area, so (0,0)→(1,1) runs the colour from
            // top-left to bottom-right whatever the element's size.
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(from), 0));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(to), 1));
            // Freezing makes the brush immutable, which lets one instance be shared across threads
            // and elements.
            g.Freeze();
            return g;
        }

        public static SolidColorBrush Freeze(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>Family-first so Arabic resolves to a real Arabic face instead of a CJK/Chinese fallback.</summary>
        public const string FontStack = "Segoe UI, Tahoma, Arial";

        public static TextBlock Label(string text, double size, Brush brush, FontWeight? weight = null)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = brush,
                FontFamily = new FontFamily(FontStack),
            };
            // A null weight leaves the TextBlock's default weight in place.
            if (weight != null) t.FontWeight = weight.Value;
            // Wrapping is always on, so long text breaks within the parent's width instead of
            // being clipped.
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        public static Button Btn(string text, Brush background, Brush foreground, double size = 13)
        {
            var b = new Button
            {
                Content = text,
                FontSize = size,
                FontFamily = new FontFamily(FontStack),
                Foreground = foreground,
                Background = background,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 8, 14, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null,
            };
            // Flatten the default beveled template into a plain rounded rect.
            var template = new ControlTemplate(typeof(Button));
            // The Border takes Background and Padding from the button through TemplateBinding.
            // This is why later changes, such as LoginWindow setting Padding on its submit button,
            // still take effect.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // The ContentPresenter shows whatever Content currently holds, so swapping the text,
            // as SetBusy does, needs no template change.
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            b.Template = template;
            return b;
        }

        /// <summary>An <see cref="Border"/> styled as a card — given background, soft radius.</summary>
        public static Border Card(UIElement child, Brush background, double radius = 12)
        {
            return new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(radius),
                Child = child,
            };
        }

        /// <summary>
        /// Direction 270 points the shadow straight down. Each call returns a new, unfrozen effect
        /// that the caller owns.
        /// </summary>
        public static DropShadowEffect Shadow(double blur = 24, double opacity = 0.45)
        {
            return new DropShadowEffect
            {
                BlurRadius = blur,
                ShadowDepth = 3,
                Direction = 270,
                Color = Colors.Black,
                Opacity = opacity,
            };
        }
    }
}
