using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(LorvoLin.Tests.HeadlessApp))]

namespace LorvoLin.Tests;

/// <summary>Aplicación Avalonia sin pantalla para los tests de vistas ([AvaloniaFact]).</summary>
public sealed class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }); // Skia: carga las fuentes propias

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Cada test tiene su despachador nuevo. Si un hilo de fondo que dejó un test anterior (temporizadores,
        // descargas de HomeView) tocó Dispatcher.UIThread entre dos tests, el contexto que ya estaba puesto quedó
        // atado a un despachador muerto y las continuaciones del test no volvían nunca: uno nuevo, del vigente.
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
    }
}
