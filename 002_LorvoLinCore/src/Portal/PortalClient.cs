using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace LorvoLin.Core.Portal;

/// <summary>
/// Cliente de la API del portal: cada método es <c>POST {Base}/{method}</c> con el cuerpo JSON, y la
/// respuesta llega como <c>{"code":0,"data":{…}}</c>. Devuelve <c>data</c>; un código distinto de 0 o un
/// fallo HTTP lanza excepción.
/// </summary>
public sealed class PortalClient
{
    private static readonly string Base = Hosts.Url("https://portal.tvservice.example/api");
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<JsonObject> CallAsync(string method, JsonObject body, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync($"{Base}/{method}", JsonContent.Create(body), ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var reply = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject
            ?? throw new InvalidOperationException($"portal {method}: respuesta no JSON");
        if ((int?)reply["code"] is not 0)
            throw new InvalidOperationException($"portal {method}: {reply["message"] ?? reply["code"]}");
        return reply["data"] as JsonObject ?? new JsonObject();
    }
}
