using System.Globalization;
using Avalonia.Media;

namespace LorvoLin.App.Theme
{
    /// <summary>
    /// Pinta un puntaje: del rojo al amarillo hasta el 5, y de ahí al verde.
    /// </summary>
    public static class ScoreColors
    {
        private static readonly Color Red = Color.Parse("#E53935");
        private static readonly Color Yellow = Color.Parse("#FFD600");
        private static readonly Color Green = Color.Parse("#2E9E44");

        public static Color? Background(string score)
        {
            if (!double.TryParse(score.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return null;

            return v <= 5
                ? Lerp(Red, Yellow, Math.Clamp((v - 1) / 4, 0, 1))
                : Lerp(Yellow, Green, Math.Clamp((v - 5) / 5, 0, 1));
        }

        /// <summary>
        /// Blanco sobre oscuro, oscuro sobre claro, según la luminancia del fondo.
        /// </summary>
        public static IBrush Text(Color bg)
        {
            double lum = (0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B) / 255.0;
            return lum > 0.45
                ? new SolidColorBrush(Color.Parse("#111111"))
                : Brushes.White;
        }

        private static Color Lerp(Color a, Color b, double t) => Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }
}
