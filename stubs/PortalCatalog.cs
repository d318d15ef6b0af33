// Sustituto del catálogo VOD del portal (métodos v3/…, v4/getItemData, getNextColumns).
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PortalCatalog
{
    /// <summary>Datos del método, o null si no es un método del catálogo.</summary>
    public static JsonObject? Handle(string method, JsonObject body, HttpRequest request) => null;
}
