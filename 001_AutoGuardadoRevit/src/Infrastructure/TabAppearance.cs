/*
 * Builds per-tab WPF styles for colored document tabs. `TextBrush` picks black or white text for a
 * hex color and `Thickness` turns a `TabColorStyle` into a border shape. `Create` combines both
 * into a `TabItem` style derived from the tab's existing style. It repeats the colors inside
 * selected and hover triggers so they hold in those states as well.
 */
using AutoGuardadoRevit.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AutoGuardadoRevit.Infrastructure
{
    internal static class TabAppearance
    {
        /// <summary>
        /// Uses sRGB relative luminance and keeps whichever of white or black gives the higher
        /// contrast ratio, preferring white on a tie. For example, "#FF0000" has luminance 0.2126,
        /// so white contrast is 1.05/0.2626≈4.0 and black is 0.2626/0.05≈5.25, which gives black.
        /// </summary>
        public static Brush TextBrush(string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            double Linear(byte v)
            {
                var c = v / 255.0;
                return c <= .04045 ? c / 12.92 : System.Math.Pow((c + .055) / 1.055, 2.4);
            }
            var luminance = .2126 * Linear(color.R) + .7152 * Linear(color.G) + .0722 * Linear(color.B);
            return 1.05 / (luminance + .05) >= (luminance + .05) / .05 ? Brushes.White : Brushes.Black;
        }
        public static Thickness Thickness(TabColorStyle kind)
        {
            // The enum's numeric value drives the shape. A value of 5 gives a uniform border of 2
            // and 8 or more gives 2. Values under 4 give a top-only border of value+1, so 1 gives
            // a top edge of 2.
            int width = (int)kind;
            return width >= 4
                ? new Thickness(width < 8 ? width - 3 : 2)
                : new Thickness(0, width + 1, 0, 0);
        }
        public static Style Create(Style original, TabColorStyle kind, string hex)
        {
            // Frozen so that one brush can be shared by the style setters and both triggers.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze();
            // Basing the new style on the tab's current style keeps the host's template and other
            // setters.
            var style = new Style(typeof(TabItem), original);
            style.Setters.Add(new Setter(Control.BorderBrushProperty, brush));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, Thickness(kind)));
            var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            if (kind == TabColorStyle.FullTab)
            {
                var text = TextBrush(hex);
                style.Setters.Add(new Setter(Control.BackgroundProperty, brush));
                style.Setters.Add(new Setter(Control.ForegroundProperty, text));
                // Elements inside the tab that look up this resource key get the contrasting text
                // brush instead of the host's.
                style.Resources["ClientAreaForegroundBrush"] = text;
                foreach (var trigger in new[] { selected, hover })
                {
                    trigger.Setters.Add(new Setter(Control.BackgroundProperty, brush));
                    trigger.Setters.Add(new Setter(Control.ForegroundProperty, text));
                }
                // A selected full-color tab is outlined in the text color on three sides, so it
                // stays distinct from the unselected tabs that share its background.
                selected.Setters.Add(new Setter(Control.BorderBrushProperty, text));
                selected.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1, 1, 1, 0)));
            }
            else foreach (var trigger in new[] { selected, hover })
            {
                trigger.Setters.Add(new Setter(Control.BorderBrushProperty, brush));
                trigger.Setters.Add(new Setter(Control.BorderThicknessProperty, Thickness(kind)));
            }
            style.Triggers.Add(selected); style.Triggers.Add(hover);
            return style;
        }
    }
}
