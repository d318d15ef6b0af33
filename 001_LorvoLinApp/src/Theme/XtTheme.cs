using Avalonia;
using Avalonia.Media;

namespace LorvoLin.App.Theme
{
    /// <summary>
    /// Tokens de color, radios y tamaños del tema de la app: fondo oscuro casi
    /// negro, acento naranja y texto claro.
    /// </summary>
    public static class XtTheme
    {
        // --- Tamaños de layout ---

        /// <summary>Ancho del riel izquierdo de navegación.</summary>
        public const double RailWidth = 190;

        /// <summary>Ancho de la columna de lista de canales.</summary>
        public const double ChannelListWidth = 330;

        // --- Colores crudos (para construir pinceles y gradientes) ---
        public static readonly Color Background = Color.Parse("#0A0A0D");
        public static readonly Color Surface = Color.Parse("#14141A");
        public static readonly Color Surface2 = Color.Parse("#1D1D25");
        public static readonly Color Surface3 = Color.Parse("#24242E");

        public static readonly Color Accent = Color.Parse("#FF5B2E");
        public static readonly Color AccentSoft = Color.Parse("#FF7A55");

        public static readonly Color Text = Color.Parse("#F5F5F7");
        public static readonly Color TextSecondary = Color.Parse("#A6A6B3");
        public static readonly Color TextMuted = Color.Parse("#6A6A78");
        public static readonly Color Divider = Color.Parse("#2B2B36");

        // --- Pinceles listos para usar ---
        public static readonly IBrush BackgroundBrush = new SolidColorBrush(Background);
        public static readonly IBrush SurfaceBrush = new SolidColorBrush(Surface);
        public static readonly IBrush Surface2Brush = new SolidColorBrush(Surface2);
        public static readonly IBrush Surface3Brush = new SolidColorBrush(Surface3);
        public static readonly IBrush AccentBrush = new SolidColorBrush(Accent);
        public static readonly IBrush TextBrush = new SolidColorBrush(Text);
        public static readonly IBrush TextSecondaryBrush = new SolidColorBrush(TextSecondary);
        public static readonly IBrush TextMutedBrush = new SolidColorBrush(TextMuted);

        /// <summary>El color de superficie con la opacidad dada.</summary>
        public static IBrush SurfaceAlpha(double opacity) => new SolidColorBrush(Surface, opacity);

        // --- Radios de esquina ---
        public static readonly CornerRadius RadiusS = new(6);
        public static readonly CornerRadius RadiusM = new(8);
        public static readonly CornerRadius RadiusL = new(10);
        public static readonly CornerRadius RadiusPanel = new(14);
        public static readonly CornerRadius RadiusPill = new(999);

        // --- Fuentes embebidas ---

        /// <summary>
        /// Sora, embebida en los recursos para no depender de lo que tenga
        /// instalado cada máquina.
        /// </summary>
        public static readonly FontFamily BrandFont =
            new("avares://LorvoLin/Assets/Fonts#Sora");
    }
}
