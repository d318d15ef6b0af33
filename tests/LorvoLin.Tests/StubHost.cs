using System.Runtime.CompilerServices;
using LorvoLin.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

// AccountSession, LogShipper, PlatformIndex y las semillas son estáticos, y las vistas comparten el hilo de UI:
// las clases de tests no corren en paralelo.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorvoLin.Tests;

/// <summary>
/// Arranca el servidor sustituto en un puerto libre de loopback y fija LORVOLIN_HOSTS antes de que
/// los tests toquen cualquier tipo del programa.
/// </summary>
internal static class StubHost
{
    public static string BaseUrl { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("LORVOLIN_HOSTS", BaseUrl);
    }
}
