// Sustituto de la parte de reproducción del portal: sesión de reproducción y licencias de canales.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PortalPlayback
{
    /// <summary>Datos del método, o null si no es un método de reproducción.</summary>
    public static JsonObject? Handle(string method, JsonObject body, HttpRequest request) => null;
}
