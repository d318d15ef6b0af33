using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(LorvoLin.Tests.HeadlessApp))]

namespace LorvoLin.Tests;

/// <summary>Aplicación Avalonia sin pantalla para los tests de vistas ([AvaloniaFact]).</summary>
public sealed class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }); // Skia: carga las fuentes propias

    public override void Initialize() => Styles.Add(new FluentTheme());
}
