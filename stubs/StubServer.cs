// Servidor sustituto (stand-in) de los servidores externos de LorvoLin: una sola app mínima de
// ASP.NET Core que atiende /{host}/… y reparte cada host a la parte que lo sustituye. Los datos
// viven en stubs/data. Por defecto escucha en http://127.0.0.1:5080 (cambia con --urls).
namespace LorvoLin.Stubs;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        // Cada parte es una clase estática con Map(WebApplication) que registra las rutas de su host.
        foreach (var part in typeof(StubServer).Assembly.GetTypes())
            part.GetMethod("Map", [typeof(WebApplication)])?.Invoke(null, [app]);
        return app;
    }

    /// <summary>Ruta de un archivo de datos de stubs/data.</summary>
    public static string Data(string file) => Path.Combine(AppContext.BaseDirectory, "data", file);

    /// <summary>URL de este servidor en la forma mapeada: {self}/{host}/{ruta}.</summary>
    public static string Self(HttpRequest request, string hostAndPath) =>
        $"{request.Scheme}://{request.Host}/{hostAndPath.TrimStart('/')}";
}
