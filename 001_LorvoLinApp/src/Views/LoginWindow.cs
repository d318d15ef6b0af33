using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using System;
using System.Threading.Tasks;

namespace LorvoLin.App.Views;

internal static class LetExtensions
{
    public static void Let<T>(this T value, Action<T> action) where T : class
    {
        if (value is not null) action(value);
    }
}

// Login de LorvoLin. Es la ventana inicial de la app: crea la sesión y avisa con SignedIn
// cuando ha ido bien.
public sealed class LoginWindow : Window
{
    private readonly TextBox _user;
    private readonly TextBox _pass;
    private readonly TextBlock _error;
    private readonly TextBlock _slow;
    private readonly Button _enter;
    private readonly Button _show;
    private bool _busy;

    // Campos locales al login; son valores del estado normal de los TextBox del tema.
    private static readonly IBrush FieldBg = new SolidColorBrush(Color.Parse("#121217"));
    private static readonly IBrush FieldFocusBg = new SolidColorBrush(Color.Parse("#17171D"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#8C8C9A"));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#F87171"));
    private static readonly IBrush DividerBrush = new SolidColorBrush(XtTheme.Divider);

    public event Action? SignedIn;

    public LoginWindow(string? message)
    {
        Title = "LorvoLin — Iniciar sesión";
        Width = 1100;
        Height = 660;
        MinWidth = 820;
        MinHeight = 560;
        Background = XtTheme.BackgroundBrush;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://LorvoLin/Assets/lorvolin.ico")));
        }
        catch
        {
        }
        _user = Field("Usuario");
        // Lo escrito se poda al instante: minúsculas y sin espacios, para no perderse con
        // el teclado del TV. Cambiar el texto dispara TextChanged y apaga el error anterior
        // de inmediato, sin esperar al siguiente Enter.
        _user.TextChanged += (_, _) =>
        {
            var clean = (_user.Text ?? "").ToLowerInvariant().Replace(" ", "");
            if (clean != _user.Text)
            {
                _user.Text = clean;
                _user.CaretIndex = clean.Length;
            }
            _error.IsVisible = false;
        };
        _pass = Field("Contraseña");
        _pass.PasswordChar = '•';
        _pass.Padding = new Thickness(20, 0, 110, 0);
        _pass.TextChanged += (_, _) => _error.IsVisible = false;

        // El campo de usuario pasa a la contraseña con Enter, como en cualquier tele.
        _user.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { _pass.Focus(); e.Handled = true; }
        };
        // Enter en la contraseña envía el formulario.
        _pass.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { _ = Submit(); e.Handled = true; }
        };

        // Ojo: ver la contraseña es independiente del foco del campo y vive dentro del
        // recuadro, sin pisar el watermark.
        _show = new Button
        {
            Content = "Mostrar",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(14, 8),
            Background = XtTheme.Surface2Brush,
            Foreground = new SolidColorBrush(Color.Parse("#D6D6DE")),
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            CornerRadius = new CornerRadius(10),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false
        };
        _show.Click += (_, _) =>
        {
            var reveal = _pass.PasswordChar != default;
            _pass.PasswordChar = reveal ? default : '•';
            _show.Content = reveal ? "Ocultar" : "Mostrar";
        };

        _error = new TextBlock { Foreground = ErrorBrush, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = message is not null, Text = message ?? "" };
        _slow = new TextBlock { Foreground = XtTheme.TextSecondaryBrush, FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false, Text = "Conectando con el servidor. La primera vez puede tardar hasta un minuto." };

        // Entrar es claro sobre fondo oscuro.
        _enter = new Button
        {
            Content = "Entrar",
            Height = 60,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = XtTheme.TextBrush,
            Foreground = XtTheme.BackgroundBrush,
            FontSize = 19,
            FontWeight = FontWeight.ExtraBold,
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(0, 6, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        _enter.Click += (_, _) => _ = Submit();

        // El panel es una columna del split de abajo, no una tarjeta flotante.
        var panel = new StackPanel { Spacing = 18, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "Iniciar sesión", FontSize = 30, FontWeight = FontWeight.ExtraBold, Foreground = XtTheme.TextBrush, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(Labeled("Usuario", _user));
        panel.Children.Add(Labeled("Contraseña", new Grid { Children = { _pass, _show } }));
        panel.Children.Add(_error);
        panel.Children.Add(_enter);
        panel.Children.Add(_slow);
        panel.Children.Add(new TextBlock { Text = "¿No tienes cuenta? Pídela a quien te pasó la app.", FontSize = 14, Foreground = Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        // Columna de marca: logotipo arriba y texto de presentación centrado; el formulario
        // va en la columna de al lado.
        var form = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(60, 48) };
        var brand = Logo();
        Grid.SetRow(brand, 0);
        var intro = new StackPanel { Spacing = 18, VerticalAlignment = VerticalAlignment.Center };
        intro.Children.Add(new TextBlock
        {
            Text = "Canales, películas y series en un solo lugar.",
            FontSize = 48,
            LineHeight = 54,
            FontWeight = FontWeight.ExtraBold,
            Foreground = XtTheme.TextBrush,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        intro.Children.Add(new TextBlock
        {
            Text = "Entra con el usuario y la contraseña que te dieron. Se recuerda en este equipo.",
            FontSize = 18,
            LineHeight = 27,
            Foreground = XtTheme.TextSecondaryBrush,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        Grid.SetRow(intro, 1);
        form.Children.Add(brand);
        form.Children.Add(intro);

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1,480") };
        var divider = new Border { Background = new SolidColorBrush(Color.Parse("#1A1A21")) };
        var card = new Border
        {
            Padding = new Thickness(56, 36),
            Child = new ScrollViewer { Content = panel, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(form, 0);
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(card, 2);
        layout.Children.Add(form);
        layout.Children.Add(divider);
        layout.Children.Add(card);
        Content = layout;
        Opened += (_, _) => Dispatcher.UIThread.Post(() => _user.Focus(), DispatcherPriority.Background);
    }

    // Logotipo de marca: el icono de la app y la palabra en dos colores.
    private static Control Logo()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        try
        {
            row.Children.Add(new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Child = new Image { Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://LorvoLin/Assets/lorvolin_mark.png"))) }
            });
        }
        catch
        {
        }
        var word = new TextBlock { FontSize = 28, FontWeight = FontWeight.Black, VerticalAlignment = VerticalAlignment.Center };
        word.Inlines!.Add(new Avalonia.Controls.Documents.Run("Epic") { Foreground = XtTheme.TextBrush });
        word.Inlines.Add(new Avalonia.Controls.Documents.Run("TV") { Foreground = XtTheme.AccentBrush });
        try
        {
            word.FontFamily = XtTheme.BrandFont;
        }
        catch
        {
        }
        row.Children.Add(word);
        return row;
    }

    private static TextBox Field(string label)
    {
        // Más respiro que los campos operativos del resto de la app: es la entrada al
        // producto y se usa poco y con intención, no en flujo de datos.
        var tb = new TextBox
        {
            Height = 60,
            FontSize = 21,
            FontWeight = FontWeight.SemiBold,
            // Usuario y contraseña son datos crudos a teclear: monoespaciada para distinguirlos
            // al escribir.
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            Foreground = XtTheme.TextBrush,
            Background = FieldBg,
            BorderBrush = DividerBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            CaretBrush = XtTheme.AccentBrush,
            SelectionBrush = new SolidColorBrush(Color.FromArgb(90, 255, 91, 46))
        };
        AutomationProperties.SetName(tb, label);

        // Marca de foco por código sobre el borde del campo: el propio campo se ilumina,
        // cuadro de color y fondo un tono sobre el neutro.
        tb.GotFocus += (_, _) =>
        {
            tb.BorderBrush = XtTheme.AccentBrush;
            tb.BorderThickness = new Thickness(3);
            tb.Background = FieldFocusBg;
        };
        tb.LostFocus += (_, _) =>
        {
            tb.BorderBrush = DividerBrush;
            tb.BorderThickness = new Thickness(2);
            tb.Background = FieldBg;
        };

        // El borde de la plantilla del tema recibe los mismos valores: con foco, la marca
        // de color; al pasar el ratón, el fondo normal.
        tb.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Avalonia.Styling.Setter(Border.BorderBrushProperty, XtTheme.AccentBrush),
                new Avalonia.Styling.Setter(Border.BorderThicknessProperty, new Thickness(3)),
                new Avalonia.Styling.Setter(Border.BackgroundProperty, FieldFocusBg)
            }
        });
        tb.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Avalonia.Styling.Setter(Border.BackgroundProperty, FieldBg)
            }
        });
        return tb;
    }

    private static Control Labeled(string label, Control field)
    {
        var panel = new StackPanel { Spacing = 9 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = XtTheme.TextSecondaryBrush });
        panel.Children.Add(field);
        return panel;
    }

    private async Task Submit()
    {
        if (_busy) return;
        var u = _user.Text ?? "";
        var p = _pass.Text ?? "";
        if (string.IsNullOrWhiteSpace(u) || string.IsNullOrWhiteSpace(p))
        {
            ShowError("Escribe el usuario y la contraseña.");
            (string.IsNullOrWhiteSpace(u) ? _user : _pass).Focus();
            return;
        }

        _busy = true;
        _error.IsVisible = false;
        _enter.Content = "Entrando…";
        _enter.Background = XtTheme.Surface3Brush;
        _enter.Foreground = XtTheme.TextBrush;

        // La primera vez el backend se despierta en frío y tarda; tras unos segundos
        // sin respuesta lo decimos, para no dejar el botón girando en vacío.
        var slowTimer = DispatcherTimer.RunOnce(() => _slow.IsVisible = true, TimeSpan.FromSeconds(4));
        var result = await AccountSession.LoginAsync(u, p);
        slowTimer.Dispose();
        _slow.IsVisible = false;
        _busy = false;
        _enter.Content = "Entrar";
        _enter.Background = XtTheme.TextBrush;
        _enter.Foreground = XtTheme.BackgroundBrush;

        if (result is null)
        {
            SignedIn?.Invoke();
            return;
        }

        ShowError(result);
        _pass.Focus();
        _pass.SelectAll();
    }

    private void ShowError(string msg)
    {
        _error.Text = msg;
        _error.IsVisible = true;
    }
}
