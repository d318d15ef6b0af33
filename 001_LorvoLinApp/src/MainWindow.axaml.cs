using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using LorvoLin.App.Views;
using System;

namespace LorvoLin.App;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Al cerrar, envía los logs pendientes para no perder el final de la sesión.
        Closing += (_, _) => Services.LogShipper.ShipNow("cierre");
        Opened += (_, _) =>
        {
            Console.WriteLine($"[arranque] ventana abierta {Program.BootMs} ms");
            FitToScreen();
            Activate();                // foco al arrancar (sin esto va detrás)
            Home.OnWindowOpened();
            NudgeSize();               // recalcula el layout (ver NudgeSize)
        };

        // Al redimensionar, resincroniza la capa de video con la interfaz.
        Resized += (_, _) => Home.SyncOverlay();
        // También al cambiar de fullscreen/maximizado.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == Window.WindowStateProperty)
            {
                Home.OnWindowStateChanged(WindowState);
            }
        };
    }

    /// Reajusta su tamaño si está más grande que la pantalla disponible.
    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;

        double scale = screen.Scaling;
        var wa = screen.WorkingArea;          // en píxeles físicos
        // Deja margen alrededor de la ventana.
        double maxW = wa.Width / scale - 40;
        double maxH = wa.Height / scale - 60;

        if (Width <= maxW && Height <= maxH) return;

        Width  = Math.Min(Width,  maxW);
        Height = Math.Min(Height, maxH);
        MinWidth  = Math.Min(MinWidth,  Width);
        MinHeight = Math.Min(MinHeight, Height);

        // Centrar en el área de trabajo.
        Position = new PixelPoint(
            wa.X + (int)((wa.Width  - Width  * scale) / 2),
            wa.Y + (int)((wa.Height - (Height + 32) * scale) / 2));

        Avalonia.Threading.Dispatcher.UIThread.Post(
            Home.SyncOverlay, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// Avalonia en macOS deja el layout desalineado al abrir: se obliga a
    /// recalcular el layout al final de la cadena de eventos iniciales.
    public void NudgeSize()
    {
        Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            if (WindowState != WindowState.Normal)
            {
                Home.SyncOverlay();
                return;
            }
            Width += 1;
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                Width -= 1;
                Home.SyncOverlay();
            }, TimeSpan.FromMilliseconds(120));
        }, TimeSpan.FromMilliseconds(400));
    }

    /// Atajos de teclado de la ventana. En modo reproductor, las flechas y
    /// Espacio se entregan a la vista.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        bool player = Home.IsPlayerMode;

        // Lo que se escribe en un control no se intercepta.
        if (HomeView.IsTyping(e)) return;

        // F solo cuenta si es el atajo de pantalla completa.
        if (e.Key == Key.F && !HomeView.IsFullscreenShortcut(e)) return;

        switch (e.Key)
        {
            // Se atienden en cualquier modo.
            case Key.Escape:
            case Key.F:
            case Key.M:
                Home.HandleKey(e.Key);
                e.Handled = true;
                break;
            // Solo en modo reproductor.
            case Key.Space:
            case Key.Left: case Key.Up: case Key.Right: case Key.Down:
                if (player)
                {
                    Home.HandleKey(e.Key);
                    e.Handled = true;
                }
                break;
        }
    }
}
