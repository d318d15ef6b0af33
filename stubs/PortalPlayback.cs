// Sustituto de la parte de reproducción del portal: la sesión de reproducción (v3/getPlaySession), las
// licencias de los canales por categoría (v3/getChannelLicense) y el stream de un título VOD
// (v3/getPlayInfo). Sesiones y licencias se guardan/firman aquí y las comprueba CdnStub; las
// categorías y sus canales salen de stubs/data/portal_live.json, los títulos de portal_catalog.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PortalPlayback
{
    private static readonly Lazy<JsonObject> Live = new(() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(StubServer.Data("portal_live.json")))!);
    private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
    private static readonly ConcurrentDictionary<string, long> Sessions = new();

    /// <summary>Datos del método, o null si no es un método de reproducción.</summary>
    public static JsonObject? Handle(string method, JsonObject body, HttpRequest request) => method switch
    {
        "v3/getPlaySession" => NewSession(),
        "v3/getChannelLicense" => Licenses((long?)body["columnId"] ?? 0),
        "v3/getPlayInfo" => PlayInfo((string?)body["contentId"] ?? ""),
        _ => null,
    };

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static JsonObject NewSession()
    {
        var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var expires = Now + (long)Live.Value["sessionTtlSec"]!;
        Sessions[sid] = expires;
        return new JsonObject { ["cdnHost"] = CdnStub.Host, ["authParams"] = "sid=" + sid, ["expiredTime"] = expires };
    }

    /// <summary>La sesión existe y no venció.</summary>
    public static bool SessionValid(string? sid) => sid != null && Sessions.TryGetValue(sid, out var exp) && exp > Now;

    /// <summary>Licencias de los canales de la categoría (ninguna si la categoría no tiene canales del CDN).</summary>
    private static JsonObject Licenses(long columnId)
    {
        var expires = Now + (long)Live.Value["licenseTtlSec"]!;
        var codes = Live.Value["groups"]![columnId.ToString()] as JsonArray ?? [];
        return new JsonObject
        {
            ["licenseList"] = new JsonArray([.. codes.Select(c => (JsonNode)new JsonObject
            {
                ["mediaCode"] = (string?)c, ["token"] = Sign((string)c!, expires), ["expira"] = expires,
            })]),
        };
    }

    /// <summary>Token "{vence}.{firma}" de un canal; firma HMAC de media code y vencimiento.</summary>
    private static string Sign(string mediaCode, long expires) =>
        $"{expires}.{Convert.ToHexString(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes($"{mediaCode}:{expires}")))[..32]}";

    /// <summary>El token es de este canal, está firmado aquí y no venció.</summary>
    public static bool LicenseValid(string mediaCode, string? token) =>
        token?.Split('.') is [var exp, _] && long.TryParse(exp, out var e) && e > Now && Sign(mediaCode, e) == token;

    public static bool IsLiveChannel(string mediaCode) =>
        Live.Value["groups"]!.AsObject().Any(g => g.Value!.AsArray().Any(c => (string?)c == mediaCode));

    /// <summary>Stream de una película o de un episodio (id de su temporada + número de dos cifras).</summary>
    private static JsonObject PlayInfo(string contentId)
    {
        bool Plays(JsonObject t) => t["seasons"] is JsonObject seasons
            ? seasons.Any(s => contentId.Length == s.Key.Length + 2 && contentId.StartsWith(s.Key, StringComparison.Ordinal)
                && int.TryParse(contentId[s.Key.Length..], out var ep) && ep >= 1 && ep <= (int)s.Value!)
            : (string?)t["contentId"] == contentId;
        if (PortalCatalog.Titles.FirstOrDefault(Plays) is not { } title)
            return new JsonObject { ["playUrl"] = "" };
        return new JsonObject
        {
            ["playUrl"] = $"vod/{contentId}/index.m3u8", ["mediaType"] = "HLS", ["quality"] = "HD",
            ["audioInfo"] = (string?)title["audioInfo"] ?? "", ["subtitleList"] = new JsonArray(),
        };
    }
}
